using System;
using System.IO;
using IXVEVO.ActiveHealth.Commons.Interfaces;
using IXVEVO.ActiveHealth.Commons.Objects;

namespace IXVEVO.ActiveHealth.Commons
{
    /// <summary>
    /// A plug-in that collects one kind of data class. The loaders create it with Activator, so
    /// every agent has a public parameterless constructor.
    /// </summary>
    public abstract class Agent
    {
        public abstract string Name { get; }

        /// <summary>
        /// The exact type of the records this agent hands to the collector.
        /// </summary>
        public abstract Type DataClassType { get; }

        /// <summary>
        /// The event code its failures are logged with.
        /// </summary>
        public abstract WindowsEventCodes DefaultErrorCode { get; }

        /// <summary>
        /// Collects what is new since the state kept in agentStateFile and hands each record to
        /// the collector.
        /// </summary>
        public abstract void CollectNewDataClasses(FileInfo agentStateFile, IDataClassCollector collector);
    }
}
