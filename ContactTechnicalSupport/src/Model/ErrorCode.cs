/*
 * Six-digit string codes stored in ErrorInfo.ErrorCode; the client uses SUCCEED for an open
 * service and UNKNOWN for failures without a more specific code.
 */
namespace ContactTechnicalSupport.Model
{
    public class ErrorCode
    {
        public static readonly string SUCCEED = "000000";
        public static readonly string TIMEOUT_CCLS = "100001";
        public static readonly string TIMEOUT_SFDC = "200001";
        public static readonly string INVALID_QUEUE = "100002";
        public static readonly string INVALID_SFCASE = "200002";
        public static readonly string OUTSIDE_WORKING_HOURS = "100003";
        public static readonly string UNKNOWN = "999999";
    }
}
