/*
 * Single-method contract that applies a transformation to a given Unit.
 */
using IXVEVO.ActiveHealth.Commons.Objects;

namespace IXVEVO.ActiveHealth.Commons.Interfaces
{
    public interface IUnitTransformer
    {
        void Transform(Unit unit);
    }
}
