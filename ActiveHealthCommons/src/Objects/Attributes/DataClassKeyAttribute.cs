using System;

namespace IXVEVO.ActiveHealth.Commons.Objects.Attributes
{
    /// <summary>
    /// The key a data class is published under.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class DataClassKeyAttribute : Attribute
    {
        public DataClassKeyAttribute(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }
}
