/*
 * Collects a DataClass on behalf of an agent; canPublish defaults to true.
 */
using IXVEVO.ActiveHealth.Commons.Objects;
namespace IXVEVO.ActiveHealth.Commons.Interfaces
{
    public interface IDataClassCollector
    {
        void Collect(Agent collectorAgent, DataClass dataClass, bool canPublish = true);
    }
}
