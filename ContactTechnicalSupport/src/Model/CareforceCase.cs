/*
 * Case record that SFDCClient reads from the case proxy's JSON reply and checks before its case
 * number and Id are used further.
 */
using System.Runtime.Serialization;

namespace ContactTechnicalSupport.Model
{
    [DataContract]
    public class CareforceCase
    {
        [DataMember]
        public string Id{ get; set; }
        [DataMember]
        public string CaseNumber { get; set; }
        [DataMember]
        public string Estimated_Wait_Time { get; set; }
        [DataMember]
        public string ReturnMessage { get; set; }
    }
}
