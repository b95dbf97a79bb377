using System.Collections.Generic;
using IXVEVO.ActiveHealth.Commons;

namespace IXVEVO.ActiveHealth.API.Agents
{
    /// <summary>
    /// Provides methods to load Agent DLLs
    /// </summary>
    public interface IAgentLoader
    {
        /// <summary>
        /// Loads the Agent DLLs
        /// </summary>
        /// <returns>List of Agent</returns>
        List<Agent> LoadAgents();
    }
}
