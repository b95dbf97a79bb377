using System;
using System.IO;
using System.Threading;
using IXVEVO.ActiveHealth.Commons;
using IXVEVO.ActiveHealth.Commons.Interfaces;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Objects.Attributes;
using IXVEVO.ActiveHealth.Commons.Utils;
using Newtonsoft.Json;

namespace ActiveHealth.Tests.API
{
    [DataClassKey("99.1")]
    public class CounterDataClass : DataClass
    {
        public override string ClassVersion => "1.0";
        public override DateTime DateTime { get; set; }

        [JsonProperty("3")]
        public int Run { get; set; }
    }

    /// <summary>An agent plug-in of the tests: one record a run, counting the runs in its state file.</summary>
    public class CounterAgent : Agent
    {
        public override string Name => "Counter";
        public override Type DataClassType => typeof(CounterDataClass);
        public override WindowsEventCodes DefaultErrorCode => WindowsEventCodes.Undefined;

        public override void CollectNewDataClasses(FileInfo agentStateFile, IDataClassCollector collector)
        {
            int run = DataClassUtils.DeserializeFromJson<int>(agentStateFile) + 1;
            collector.Collect(this, new CounterDataClass { DateTime = DateTime.Now, Run = run });
            FileVersioning.Instance.AddJsonSerializable(agentStateFile, run);
        }
    }

    /// <summary>A record of a type derived from the declared DataClassType.</summary>
    [DataClassKey("99.2")]
    internal class LateCounterDataClass : CounterDataClass
    {
    }

    /// <summary>Collects a record of a derived type; when Aborted, its thread is then aborted, as Run aborts an agent past its time.</summary>
    internal class DerivedCounterAgent : CounterAgent
    {
        public bool Aborted { get; set; }

        public override void CollectNewDataClasses(FileInfo agentStateFile, IDataClassCollector collector)
        {
            collector.Collect(this, new LateCounterDataClass { DateTime = DateTime.Now, Run = 1 });
            if (Aborted)
            {
                Thread.CurrentThread.Abort();
            }
        }
    }
}
