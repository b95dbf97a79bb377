/*
 * Lifecycle contract for an agent service: Setup, Run and Close.
 */
namespace IXVEVO.ActiveHealth.Commons.Interfaces
{
    public interface IAgentServiceController
    {
        void Setup(Agent mainAgent);

        void Close();

        void Run();
    }
}
