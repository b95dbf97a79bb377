using System.Runtime.Serialization;

namespace IXVEVO.Smarttce.TransferInterface.Hadoop.HdfsObjects {
    /// <summary>
    /// One entry of an HDFS listing, or the answer of GETFILESTATUS: a file or a directory.
    /// </summary>
    [DataContractAttribute]
    internal class FileStatus {

        [DataMemberAttribute(Name = "pathSuffix")]
        public string PathSuffix { get; set; }

        /// <summary>FILE or DIRECTORY.</summary>
        [DataMemberAttribute(Name = "type")]
        public string Type { get; set; }

        [DataMemberAttribute(Name = "length")]
        public long Length { get; set; }
    }

    [DataContractAttribute]
    internal class FileStatusWrapper {

        [DataMemberAttribute(Name = "FileStatus")]
        public FileStatus FileStatus { get; set; }
    }
}
