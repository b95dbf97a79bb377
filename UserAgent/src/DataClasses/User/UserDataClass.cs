/*
 * Holds one sample of the current user's name, serialized under the short JSON key "2" and
 * registered under a data class key. Equality and hashing look only at Username, so the agent can
 * spot a change of user while ignoring the timestamp.
 */
using System;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Objects.Attributes;
using Newtonsoft.Json;

namespace IXVEVO.ActiveHealth.DataClasses.User
{
    [DataClassKey("7.13")]
    public class UserDataClass : DataClass
    {
        /// <summary>
        /// {@inheritDoc}
        /// </summary>
        public override string ClassVersion
        {
            get { return "1.0"; }
        }

        /// <summary>
        /// {@inheritDoc}
        /// </summary>
        public override DateTime DateTime { get; set; }

        /// <summary>
        /// The username
        /// </summary>
        [JsonProperty("2")]
        public string Username { get; set; }

        /// <summary>
        /// Returns a string with this object properties
        /// </summary>
        /// <returns>A string of this object properties</returns>
        public override string ToString()
        {
            return ClassVersion + "; " + Username;
        }

        /// <summary>
        /// Ordinal comparison; two null names count as equal.
        /// </summary>
        protected bool Equals(UserDataClass other)
        {
            return string.Equals(Username, other.Username);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Exact type check, so a subclass instance never equals a base instance even with the
            // same name.
            if (obj.GetType() != GetType()) return false;
            return Equals((UserDataClass) obj);
        }

        public override int GetHashCode()
        {
            // Matches Equals: a null Username hashes to 0, and equal names give equal hashes.
            return Username != null ? Username.GetHashCode() : 0;
        }
    }
}
