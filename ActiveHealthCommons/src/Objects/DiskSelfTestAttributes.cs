/*
 * Holds one disk self-test record with value-based equality. Equals and GetHashCode use the same
 * ten properties, so records that compare equal always hash alike and can serve as dictionary or
 * set keys; DriveModel and DriveFirmwareRevision take no part in either.
 */
using System;
using System.Linq;

namespace IXVEVO.ActiveHealth.Commons.Objects
{
    public class DiskSelfTestAttributes
    {
        public int Index { get; set; }
        public string DriveSerialNumber { get; set; }
        public string DriveModel { get; set; }
        public string DriveFirmwareRevision { get; set; }
        public string DriveType { get; set; }
        public int TestType { get; set; }
        public int Status { get; set; }
        public long PowerOnHour { get; set; }
        public long Checkpoint { get; set; }
        public long FailLba { get; set; }
        public int Percent { get; set; }
        public string StatusDescription { get; set; }

        /// <summary>
        /// Equal only when the runtime types match, so an instance of a derived type never equals a
        /// base instance. String properties are compared with ==, which compares values ordinally
        /// and treats two nulls as equal.
        /// </summary>
        public override bool Equals( object obj )
        {
            if( obj == null || this.GetType() != obj.GetType() )
            {
                return false;
            }

            DiskSelfTestAttributes targetDstAttributes = ( DiskSelfTestAttributes ) obj;
            if( this.Index != targetDstAttributes.Index )
            {
                return false;
            }

            if( this.DriveSerialNumber != targetDstAttributes.DriveSerialNumber )
            {
                return false;
            }

            if( this.DriveType != targetDstAttributes.DriveType )
            {
                return false;
            }

            if( this.TestType != targetDstAttributes.TestType )
            {
                return false;
            }

            if( this.Status != targetDstAttributes.Status )
            {
                return false;
            }

            if( this.PowerOnHour != targetDstAttributes.PowerOnHour )
            {
                return false;
            }

            if( this.FailLba != targetDstAttributes.FailLba )
            {
                return false;
            }

            if( this.StatusDescription != targetDstAttributes.StatusDescription )
            {
                return false;
            }

            if( this.Percent != targetDstAttributes.Percent )
            {
                return false;
            }

            if( this.Checkpoint != targetDstAttributes.Checkpoint )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Folds each field into the running value as hash * 7 + field hash, in unchecked int
        /// arithmetic that wraps on overflow. Int hashes are the values themselves, and a null
        /// string contributes 0. For example, with Index 1, the first step gives 13 * 7 + 1 = 92,
        /// and the next field continues from 92 * 7 = 644.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 13;
            hash = ( hash * 7 ) + this.Index.GetHashCode();
            hash = ( hash * 7 ) + ( this.DriveSerialNumber == null ? 0 : this.DriveSerialNumber.GetHashCode() );
            hash = ( hash * 7 ) + ( this.DriveType == null ? 0 : this.DriveType.GetHashCode() );
            hash = ( hash * 7 ) + this.TestType.GetHashCode();
            hash = ( hash * 7 ) + this.Status.GetHashCode();
            hash = ( hash * 7 ) + this.PowerOnHour.GetHashCode();
            hash = ( hash * 7 ) + this.FailLba.GetHashCode();
            hash = ( hash * 7 ) + ( this.StatusDescription == null ? 0 : this.StatusDescription.GetHashCode() );
            hash = ( hash * 7 ) + this.Percent.GetHashCode();
            hash = ( hash * 7 ) + this.Checkpoint.GetHashCode();
            return hash;
        }
    }
}
