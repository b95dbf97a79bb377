/*
 * Data contract mapping the "FileStatus" member to a list of FileStatus entries.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IXVEVO.Smarttce.TransferInterface.Hadoop.HdfsObjects {
    [DataContractAttribute]
    internal class FileStatuses {
    
        [DataMemberAttribute(Name = "FileStatus")]
        public List<FileStatus> Entries {
            get;
            set;
        }
    }
}
