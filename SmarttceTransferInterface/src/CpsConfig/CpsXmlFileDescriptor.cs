/**
 * This class is confirming the XML-file's descriptor to CPS configuration, which holds the configuration parameters
 * for this device, as downloaded by CPS worker service.
 */

using System.IO;
using System.Xml;

namespace IXVEVO.Smarttce.TransferInterface.CpsConfig
{
    /// <summary>
    /// Wraps one config file: it holds the parsed XmlDocument and a namespace manager that binds
    /// the prefix "cfg" for XPath queries. When the file is missing at construction, Document,
    /// Reader and NamespaceManager stay null until WriteAndRefreshXml runs.
    /// </summary>
    class CpsXmlFileDescriptor
    {
        private const string CFG_NAMESPACE_PREFIX = "cfg";
        private const string CFG_NAMESPACE_URI = "http://cfgsvc.example/cfg/";

        private FileInfo _file;
        private XmlDocument _document;
        private XmlNamespaceManager _manager;
        private XmlReader _reader;

        internal CpsXmlFileDescriptor(FileInfo file)
        {
            _file = file;

            if (FileExists)
            {
                LoadDocumentFromString(File.ReadAllText(_file.FullName));
            }
        }

        private void LoadDocumentFromString(string xmlString)
        {
            var reader = new StringReader(xmlString);

            //Create the XmlReader object.
            _reader = XmlReader.Create(reader, new XmlReaderSettings(){DtdProcessing = DtdProcessing.Prohibit, CloseInput = true});

            XmlDocument document = new XmlDocument();
            // Load reads the reader through the whole document, so the Reader property exposes a
            // reader that has already been consumed.
            document.Load(_reader);
            _document = document;

            _manager = new XmlNamespaceManager(_document.NameTable);
            _manager.AddNamespace(CFG_NAMESPACE_PREFIX, CFG_NAMESPACE_URI);
        }

        internal XmlDocument Document
        {
            get { return _document; }
        }

        internal XmlReader Reader
        {
            get { return _reader; }
        }

        internal FileInfo XmlFile
        {
            get { return _file; }
        }

        internal XmlNamespaceManager NamespaceManager
        {
            get { return _manager; }
        }

        internal bool FileExists
        {            
            get
            {
                // Refresh makes Exists reflect the disk now rather than state cached when the
                // FileInfo was created.
                _file.Refresh();
                return _file.Exists;
            }
        }

        /// <summary>
        /// Parsing comes first, so malformed XML throws before the file is opened and leaves it
        /// untouched; on success the file is overwritten with indented output.
        /// </summary>
        internal void WriteAndRefreshXml(string xml)
        {
            LoadDocumentFromString(xml);
            var xmlWrite = XmlWriter.Create(_file.FullName, new XmlWriterSettings(){Indent = true});
            try
            {
                _document.Save(xmlWrite);
            }
            finally
            {
                xmlWrite?.Dispose();
            }
        }
    }
}
