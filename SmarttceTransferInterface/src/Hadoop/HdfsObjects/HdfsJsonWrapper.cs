/*
 * Outer data contract whose "FileStatuses" member holds the FileStatuses list container.
 */
using System.Runtime.Serialization;

namespace IXVEVO.Smarttce.TransferInterface.Hadoop.HdfsObjects {
    [DataContractAttribute]
    internal class HdfsJsonWrapper {

        [DataMemberAttribute(Name = "FileStatuses")]
        public FileStatuses FileStatuses {
            get;
            set;
        }
    }
}
