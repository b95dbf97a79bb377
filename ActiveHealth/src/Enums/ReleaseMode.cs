/*
 * Defines four release modes, implicitly numbered 0 to 3 in declaration order.
 */
namespace IXVEVO.ActiveHealth.Core.Enums
{
    public enum ReleaseMode
    {
        /// <summary>
        /// Value 0, so default(ReleaseMode) is this member, not UNASSIGNED.
        /// </summary>
        RELEASE_COMMIT,
        RELEASE_ROLLBACK,
        PRERELEASE,
        UNASSIGNED
    }
}
