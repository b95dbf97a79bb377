/*
 * Contract exposing a single read-only String Key property.
 */
using System;

namespace IXVEVO.ActiveHealth.Commons.Interfaces
{
    public interface IDataClassKeyOverrider
    {
        String Key { get; }
    }
}
