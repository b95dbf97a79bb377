/*
 * Holds one agent's parsed rules, keyed by configuration name such as Country or Platform, and
 * renders them as text for logging.
 */
using System;
using System.Collections.Generic;

namespace IXVEVO.ActiveHealth.Core.Agents
{
    public class AgentConfiguration
    {
        public const string CONFIGURATION_COUNTRY = "Country";
        public const string CONFIGURATION_PLATFORM = "Platform";

        public string AgentName { get; set; }
        public Dictionary<string, List<AgentConfigurationRule>> Configurations;

        public override string ToString()
        {
            // For agent A with Country rules BR and excluded US, this gives "[A]" followed by a
            // line "* Country = BR, NOT US". Configurations must not be null, which the parser
            // always ensures.
            string result = "[" + AgentName + "]";
            foreach (var entry in Configurations)
            {
                result += "\n * " + entry.Key + " = " + String.Join(", ", entry.Value.ConvertAll(rule => (rule.Mode == AgentConfigurationRule.RuleMode.EXCLUDE ? "NOT " : "") + rule.Value).ToArray());
            }
            return result;
        }
    }
}
