/*
 * Builds the list of agents to run for this execution. After the base loader runs, it removes
 * agents whose Country or Platform rules in the CpsConfigFile reject this machine. It then removes
 * agents whose skip count says this execution is not their turn, using a counter kept in a status
 * file that grows by one on each load. HPAppsAgent is appended after filtering, so it is never
 * filtered out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using IXVEVO.ActiveHealth.API.Agents;
using IXVEVO.ActiveHealth.API.Agents.HPApps;
using IXVEVO.ActiveHealth.Commons;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Properties;
using IXVEVO.ActiveHealth.Commons.Utils;
using log4net;
using IXVEVO.Smarttce.TransferInterface.CpsConfig;

namespace IXVEVO.ActiveHealth.Core.Agents
{
    public class CoreAgentLoader : DefaultAgentLoader
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CoreAgentLoader));

        private CpsConfigFile _cpsFile;

        public override List<Agent> LoadAgents()
        {
            // The base result is discarded, and filtering works on the inherited _agents list.
            // _cpsFile must be set before FilterAgents runs, because FilterAgents reads it.
            base.LoadAgents();

            _cpsFile = new CpsConfigFile(new BaseCloudProperties(), true);

            FilterAgents();

            _agents.Add(new HPAppsAgent());

            return _agents;
        }

        private void FilterAgents()
        {
            // The counter advances on every load, whether or not any agent runs.
            int executionCount = ReadAndUpdateExecutionCount();
            LOG.InfoFormat("Execution #{0}, checking which agents to skip...", executionCount);

            string agentConfigurations = _cpsFile.ReadStringProperty("AgentConfigurationString");
            // The country comes from the current regional settings, not the machine's physical
            // location. The platform is the baseboard product name read from WMI.
            string countryCode = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            string platform = WmiUtils.GetSingleWmiValue("root\\cimv2:Win32_BaseBoard", "Product");

            var agentsToBeRemoved = GetAgentsToBeRemoved(agentConfigurations, countryCode, platform);
            foreach (var agentToBeRemoved in agentsToBeRemoved)
            {
                // Agent names must match the configured names exactly, including case.
                _agents.RemoveAll(agent => agent.Name.Equals(agentToBeRemoved));
            }

            // An agent with no integer property named after it is removed and reported. Otherwise
            // it runs only when the execution count is a multiple of skipCount + 1. A skip count
            // of 2 runs on executions 3, 6 and 9, and a skip count of 0 runs every time. When the
            // counter wraps to 0, every agent runs.
            _agents.RemoveAll(agent =>
            {
                int? skipCount = _cpsFile.ReadIntProperty(agent.Name);
                if (skipCount == null)
                {
                    // if there's no property for a certain agent on the CPS, skip it and log
                    string warningMessage = string.Format("Agent {0} not present in the configuration file, skipping...", agent.Name);
                    LOG.Warn(warningMessage);
                    EventLogUtils.WriteEntryInEvents(warningMessage, System.Diagnostics.EventLogEntryType.Warning, WindowsEventCodes.AgentNotInConfiguration);
                    return true;
                }

                bool shouldSkip = executionCount % (skipCount + 1) != 0;
                if (shouldSkip)
                {
                    LOG.DebugFormat("Skipping {0} (skip-count: {1})", agent.Name, skipCount);
                }
                else
                {
                    LOG.DebugFormat("Running agent {0} (skip-count: {1})", agent.Name, skipCount);
                }

                return shouldSkip;
            });
        }

        public List<string> GetAgentsToBeRemoved(string agentConfigurationString, string countryCode, string platform)
        {
            var removedAgents = new List<string>();

            var agentConfigurations = new AgentConfigurationParser().Parse(agentConfigurationString);
            foreach (var agentConfiguration in agentConfigurations)
            {
                LOG.Debug("Agent configuration found:\n" + agentConfiguration.ToString());

                // check if there's a rule for Country and see if it matches the requested country. if not, remove the agent and continue with the next one
                List<AgentConfigurationRule> agentRules;
                // Country is checked first, and an agent removed for country is not checked for
                // platform, so it is listed only once. An agent with neither key is never removed.
                // A rule list passes if any one rule matches: with INCLUDE BR and EXCLUDE US, a
                // machine in DE is kept because the US exclusion matches.
                if (agentConfiguration.Configurations.TryGetValue(AgentConfiguration.CONFIGURATION_COUNTRY, out agentRules))
                {
                    if (!agentRules.Exists(rule => rule.Matches(countryCode)))
                    {
                        LOG.InfoFormat("Removing agent {0} due to country rules existing, but there's no rule that matches the unit's country {1}", agentConfiguration.AgentName, countryCode);
                        removedAgents.Add(agentConfiguration.AgentName);
                        continue;
                    }
                }

                // check if there's a rule for Platform and see if it matches the requested platform. if not, remove the agent and continue with the next one
                if (agentConfiguration.Configurations.TryGetValue(AgentConfiguration.CONFIGURATION_PLATFORM, out agentRules))
                {
                    if (!agentRules.Exists(rule => rule.Matches(platform)))
                    {
                        LOG.InfoFormat("Removing agent {0} due to platform rules existing, but there's no rule that matches the unit's platform {1}", agentConfiguration.AgentName, platform);
                        removedAgents.Add(agentConfiguration.AgentName);
                        continue;
                    }
                }
            }

            return removedAgents;
        }

        /// <summary>
        /// Checks the "status file" for reading and setting up the execution count.
        /// It wraps back to 0 after Int32.MaxValue
        /// </summary>
        /// <returns>The execution number for the current run of the application</returns>
        private int ReadAndUpdateExecutionCount()
        {
            int executionCount = 0;

            // A missing or empty file counts as 0, so the first run returns 1. Content that is not
            // an integer makes Convert.ToInt32 throw.
            FileInfo statusFile = new FileInfo(ActiveHealthConstants.StatusFilePath);
            if (statusFile.Exists)
            {
                string fileContents = File.ReadAllText(statusFile.FullName);
                if (fileContents != string.Empty)
                {
                    executionCount = Convert.ToInt32(fileContents);
                }
            }

            if (executionCount == Int32.MaxValue)
            {
                executionCount = 0;
            }
            else
            {
                executionCount++;
            }

            FileVersioning.Instance.AppendString(statusFile, executionCount.ToString());

            return executionCount;
        }
    }
}
