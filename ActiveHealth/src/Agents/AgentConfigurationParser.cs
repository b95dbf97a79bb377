/*
 * Turns a compact configuration string into a list of AgentConfiguration objects, one for each
 * agent block the regular expression finds. Text outside the pattern is ignored, and a leading ^
 * on a value marks an exclusion rule.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using log4net;

namespace IXVEVO.ActiveHealth.Core.Agents
{
    public class AgentConfigurationParser
    {
        /// <summary>
        /// Matches blocks of the form Agent={Name={v1,^v2},Name2={v3}}. Names and values must be
        /// word characters, so a space inside a block stops it from matching. Each match is one
        /// agent, with one Configuration capture and one Value capture per inner block.
        /// </summary>
        private const string CONFIGURATION_REGEX_PATTERN = @"(?:(?<Agent>\w+)={(?:,?(?<Configuration>\w+)={(?<Value>(?:,?\^?[\w]+)+)})+?})+?";
        private static readonly ILog LOG = LogManager.GetLogger(typeof(AgentConfigurationParser));

        public List<AgentConfiguration> Parse(string configurationString)
        {
            List<AgentConfiguration> agentConfigurations = new List<AgentConfiguration>();
            // Null or empty input yields an empty list, so the loader removes no agents by rule.
            if (string.IsNullOrEmpty(configurationString))
            {
                LOG.Info("No configuration was informed");
                return agentConfigurations;
            }

            Regex configRegex = new Regex(CONFIGURATION_REGEX_PATTERN);

            MatchCollection configMatchCollection = configRegex.Matches(configurationString);
            foreach (Match configMatch in configMatchCollection)
            {
                Dictionary<string, List<AgentConfigurationRule>> agentRules = new Dictionary<string, List<AgentConfigurationRule>>();
                AgentConfiguration agentConfiguration = new AgentConfiguration { AgentName = configMatch.Groups["Agent"].Value.Trim(), Configurations = agentRules };

                Group configGroup = configMatch.Groups["Configuration"];
                Group valueGroup = configMatch.Groups["Value"];
                // Configuration and Value captures are recorded in pairs, so the same index gives
                // a name and its value list. For example, Agent1={Country={BR,^US}} gives Country
                // with INCLUDE BR and EXCLUDE US.
                for (int configIndex = 0; configIndex < configGroup.Captures.Count; configIndex++)
                {
                    string configName = configGroup.Captures[configIndex].Value.Trim();
                    string configValue = valueGroup.Captures[configIndex].Value;

                    string[] ruleValues = configValue.Split(',');
                    List<AgentConfigurationRule> configurationRules = new List<AgentConfigurationRule>();
                    foreach (string ruleValue in ruleValues)
                    {
                        AgentConfigurationRule.RuleMode mode = AgentConfigurationRule.RuleMode.INCLUDE;

                        string ruleValueTrim = ruleValue.Trim();
                        if (ruleValueTrim.StartsWith("^"))
                        {
                            mode = AgentConfigurationRule.RuleMode.EXCLUDE;
                            ruleValueTrim = ruleValueTrim.Remove(0, 1);
                        }

                        configurationRules.Add(new AgentConfigurationRule { Mode = mode, Value = ruleValueTrim });
                    }

                    // If a name repeats within one agent, only its last list is kept. The same
                    // agent name in two blocks yields two separate entries.
                    agentRules[configName] = configurationRules;
                }

                agentConfigurations.Add(agentConfiguration);
            }

            return agentConfigurations;
        }
    }
}
