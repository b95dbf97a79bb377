/*
 * A single include-or-exclude test of one value against a configuration rule.
 */
namespace IXVEVO.ActiveHealth.Core.Agents
{
    public class AgentConfigurationRule
    {
        public enum RuleMode
        {
            INCLUDE,
            EXCLUDE
        }

        public RuleMode Mode { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// Uses ordinal, case-sensitive string equality: INCLUDE holds when the values are equal
        /// and EXCLUDE when they differ. For example, EXCLUDE US matches BR but not US.
        /// </summary>
        public bool Matches(string valueToCheckAgainst)
        {
            if (this.Mode == RuleMode.INCLUDE)
            {
                return this.Value == valueToCheckAgainst;
            }

            if (this.Mode == RuleMode.EXCLUDE)
            {
                return this.Value != valueToCheckAgainst;
            }

            return false;
        }
    }
}
