/*
 * Sets up an AgentRunner with limits on thread count and history file size, runs it to get the
 * agents' output files, and acts as its unit transformer. The history size limit comes from the
 * cloud config file, given in megabytes, unless the INI file sets a positive byte value, which
 * overrides it.
 */
using System;
using System.IO;
using System.Collections.Generic;

using log4net;

using IXVEVO.ActiveHealth.Commons.Utils;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Properties;
using IXVEVO.ActiveHealth.Commons.Interfaces;
using IXVEVO.ActiveHealth.API.DataGeneration;
using IXVEVO.ActiveHealth.API.Agents;
using IXVEVO.ActiveHealth.Core.Agents;
using IXVEVO.ActiveHealth.Core.Objects;
using IXVEVO.Smarttce.TransferInterface.CpsConfig;

namespace IXVEVO.ActiveHealth.Core.Json
{
    internal class JsonBuilder : IUnitTransformer
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(JsonBuilder));

        /// <summary>
        /// Lighthouse Client agent builder 
        /// </summary>
        private AgentRunner _agentRunner;

        public JsonBuilder()
        {
            _agentRunner = new AgentRunner(new CoreAgentLoader());
            // The runner calls back into Transform for each Unit, so this instance must be
            // assigned before Run is called.
            _agentRunner.UnitTransformer = this;

			// By default AgentRunner will use value in Environment.ProcessorCount
			int maxThreads = ActiveHealthProperties.MaxConcurrentThreads;
			// An unset INI value reads as int.MinValue, so only a positive value replaces the
			// runner's default.
			if (maxThreads > 0)
			{
				_agentRunner.MaxConcurrentAgents = maxThreads;
			}

            int maxFileSize = 0;

            CpsConfigFile config = new CpsConfigFile(new BaseCloudProperties());
            int? maxFileSizeFromFile = config.ReadIntProperty("MaxHistoryFileSize");
            if (maxFileSizeFromFile != null)
            {
                // The config value is in megabytes, e.g. 5 gives 5 * 1024 * 1024 = 5242880 bytes.
                maxFileSize = (int) maxFileSizeFromFile * 1024 * 1024;
            }

            if (ActiveHealthProperties.MaxHistoryFileSize > 0)
            {
                // The INI value is used as is, in bytes, and takes priority over the config file.
                maxFileSize = ActiveHealthProperties.MaxHistoryFileSize;
            }

            // When neither source gives a positive size, the runner keeps its own default limit.
            if (maxFileSize > 0)
            {
                _agentRunner.MaxHistoryFileSize = maxFileSize;
            }
        }

        internal List<FileInfo> GetFilesForAgents()
        {
            // Runs the agents and returns the list of files they produced.
            return _agentRunner.Run();
        }
        
        /// <summary>
        /// The serial number is replaced by the UUID only when IsDordalio is true and
        /// LighthouseInformation is not installed.
        /// </summary>
        public void Transform(Unit unit)
        {
            if (ActiveHealthContext.Instance.IsDordalio && !LighthouseInformation.Installed)
            {
                LOG.Debug("Replacing SerialNumber by UUID");
                unit.SerialNumber = unit.Uuid;
            }
        }
    }
}
