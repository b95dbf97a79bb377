/*
 * Settable Detected status plus an ID that JSON serialization skips.
 */
using System;
using Newtonsoft.Json;

namespace IXVEVO.ActiveHealth.Commons.Interfaces
{
    public interface IDetectable
    {
        String Detected { get; set; }

        [JsonIgnore]
        String ID { get; }
    }
}
