/*
 * Holds one SMART attribute row for a drive, with its drive identity, and interprets it.
 * CalculateRawValue joins the two raw halves into one 64-bit count. CalculateStatusType and
 * CalculateStatus each read a different token of the space-separated AttributeStatus text. Both
 * throw if AttributeStatus is null. Equals and GetHashCode agree on one field set, so instances
 * can serve as dictionary keys or be deduplicated.
 */
namespace IXVEVO.ActiveHealth.Commons.Objects
{
    public class SmartDiskAttributes
    {
        public int Index { get; set; }
        public string DriveSerialNumber { get; set; }
        public string DriveModel { get; set; }
        public string DriveFirmwareRevision { get; set; }
        public string DriveType { get; set; }
        public int AttributeID { get; set; }
        public string AttributeDescription { get; set; }
        public string AttributeFlags { get; set; }
        public string AttributeDecodedFlags { get; set; }
        public int AttributeNormal { get; set; }
        public int AttributeWorst { get; set; }
        public int AttributeWarranty { get; set; }
        public int AttributeRawHi { get; set; }
        public int AttributeRawLo { get; set; }
        public string AttributeStatus { get; set; }

        /// <summary>
        /// The low half is cast to uint so its sign bit is not extended into the high word. For
        /// example, hi = 1 and lo = -1 give 4294967296 + 4294967295 = 8589934591.
        /// </summary>
        public long CalculateRawValue()
        {
            return (((long)AttributeRawHi << 32) + (uint)AttributeRawLo);
        }

        /// <summary>
        /// The first token is read as a one-character type flag. "W FAIL" gives "Warranty
        /// (critical)", and any other single character, such as "A OK", gives "Advisory". A first
        /// token longer than one character, such as "PASS", gives "Non-Warranty".
        /// </summary>
        public string CalculateStatusType()
        {
            var retVal = "Non-Warranty";
            var parts = AttributeStatus.Split(new char[] { ' ' });
            // Split always returns at least one element, so the length test never fails; an empty
            // status yields one empty token and stays "Non-Warranty".
            if (parts.Length > 0 && parts[0].Length == 1)
            {
                retVal = parts[0] == "W" ? "Warranty (critical)" : "Advisory";
            }
            return retVal;
        }

        /// <summary>
        /// The verdict token is the sole token when only one is present, otherwise the second. It
        /// must be longer than one character, and it is compared case-insensitively with FAIL. "W
        /// fail" gives "Fail", "OK" gives "Pass", a lone "W" gives "Unknown", and "W  FAIL" with
        /// two spaces gives "Unknown" because parts[1] is empty.
        /// </summary>
        public string CalculateStatus()
        {
            var retVal = "Unknown";
            var parts = AttributeStatus.Split(new char[] { ' ' });
            if (parts.Length > 0)
            {
                if ((parts.Length == 1 && parts[0].Length > 1) || (parts.Length > 1 && parts[1].Length > 1))
                {
                    retVal = (parts.Length == 1) ? parts[0] : parts[1];
                    retVal = retVal.ToUpper() == "FAIL" ? "Fail" : "Pass";
                }
            }
            return retVal;
        }

        public SmartDiskAttributes() {}

        public SmartDiskAttributes(string serialNumber, string type)
        {
            DriveSerialNumber = serialNumber;
            DriveType = type;
        }

        /// <summary>
        /// DriveModel and DriveFirmwareRevision take no part here, so rows that differ only in
        /// those fields compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            // If parameter is null return false.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            SmartDiskAttributes p = (SmartDiskAttributes)obj;
            if (this.Index != p.Index)
            {
                return false;
            }
            if (DriveSerialNumber != p.DriveSerialNumber)
            {
                return false;
            }
            if (DriveType != p.DriveType)
            {
                return false;
            }
            if (AttributeID != p.AttributeID)
            {
                return false;
            }
            if (AttributeDescription != p.AttributeDescription)
            {
                return false;
            }
            if (AttributeFlags != p.AttributeFlags)
            {
                return false;
            }
            if (AttributeDecodedFlags != p.AttributeDecodedFlags)
            {
                return false;
            }
            if (AttributeNormal != p.AttributeNormal)
            {
                return false;
            }
            if (AttributeWorst != p.AttributeWorst)
            {
                return false;
            }
            if (AttributeWarranty != p.AttributeWarranty)
            {
                return false;
            }
            if (AttributeRawHi != p.AttributeRawHi)
            {
                return false;
            }
            if (AttributeRawLo != p.AttributeRawLo)
            {
                return false;
            }
            if (AttributeStatus != p.AttributeStatus)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Hashes exactly the fields Equals compares, in the same order, with null strings
        /// contributing 0. Keep both methods in step when a field is added.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = 13;
            hash = (hash * 7) + Index.GetHashCode();
            hash = (hash * 7) + (DriveSerialNumber != null ? DriveSerialNumber.GetHashCode() : 0);
            hash = (hash * 7) + (DriveType != null ? DriveType.GetHashCode() : 0);
            hash = (hash * 7) + AttributeID.GetHashCode();
            hash = (hash * 7) + (AttributeDescription != null ? AttributeDescription.GetHashCode() : 0);
            hash = (hash * 7) + (AttributeFlags != null ? AttributeFlags.GetHashCode() : 0);
            hash = (hash * 7) + (AttributeDecodedFlags != null ? AttributeDecodedFlags.GetHashCode() : 0);
            hash = (hash * 7) + AttributeNormal.GetHashCode();
            hash = (hash * 7) + AttributeWorst.GetHashCode();
            hash = (hash * 7) + AttributeWarranty.GetHashCode();
            hash = (hash * 7) + AttributeRawHi.GetHashCode();
            hash = (hash * 7) + AttributeRawLo.GetHashCode();
            hash = (hash * 7) + (AttributeStatus != null ? AttributeStatus.GetHashCode() : 0);
            return hash;
        }
    }
}
