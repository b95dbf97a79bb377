// Stand-in for the support framework's Configuration: splitting a contact option's command into the
// program and its arguments, and the maintenance settings of HPSF_CONFIG.xml (embedded in
// Resources\HPSF_Config.dll) that the programs read; a setting the file lacks keeps its default.
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using IXVEVO.SupportFramework.Common.AppProperties;

namespace IXVEVO.SupportFramework.Common.Config
{
    public class Configuration
    {
        private static Configuration _instance;
        private bool _loaded;

        public static Configuration Instance
        {
            get { return _instance ?? (_instance = new Configuration()); }
        }

        public MaintainConfiguration MaintainConfig { get; } = new MaintainConfiguration();

        /// <summary>
        /// Reads the settings once, or again when reload is true.
        /// </summary>
        public void Load(bool reload)
        {
            if (_loaded && !reload)
            {
                return;
            }
            _loaded = true;
            string path = SupportAssistantCommon.MainAppPath + @"Resources\HPSF_Config.dll";
            if (!File.Exists(path))
            {
                return;
            }
            var doc = new XmlDocument();
            using (Stream stream = Assembly.LoadFile(Path.GetFullPath(path)).GetManifestResourceStream("HPSF_Config.HPSF_CONFIG.xml"))
            {
                doc.Load(stream);
            }
            XmlNode analysis = doc.SelectSingleNode("/HPSF_CONFIG/MAINTAIN/Analysis");
            MaintainConfig.AnalysisSection.StateDataResultsMax = Setting(analysis, "StateDataResultsMax", MaintainConfig.AnalysisSection.StateDataResultsMax);
            MaintainConfig.AnalysisSection.UEFIResultsMaxDays = Setting(analysis, "UEFIResultsMaxDays", MaintainConfig.AnalysisSection.UEFIResultsMaxDays);
        }

        private static int Setting(XmlNode section, string name, int fallback)
        {
            XmlNode node = section == null ? null : section[name];
            int value;
            return node != null && int.TryParse(node.InnerText, out value) ? value : fallback;
        }

        /// <summary>
        /// The program of a command: "\"Tools\\x.exe\" /a b" and "Tools\\x.exe /a b" give Tools\x.exe.
        /// </summary>
        public static string GetExecutableName(string command)
        {
            return Split(command)[0];
        }

        /// <summary>
        /// The arguments of a command after its program ("/a b" above), "" when none.
        /// </summary>
        public static string GetExecutableArguments(string command)
        {
            return Split(command)[1];
        }

        /// <summary>
        /// A contact option's folder with environment variables expanded, ending with "\".
        /// </summary>
        public static string GetExecutablePath(string path)
        {
            string folder = Environment.ExpandEnvironmentVariables(path);
            return folder.EndsWith(@"\") ? folder : folder + @"\";
        }

        private static string[] Split(string command)
        {
            string text = command.Trim();
            int end = text.StartsWith("\"") ? text.IndexOf('"', 1) : text.IndexOf(' ');
            if (end < 0)
            {
                return new[] { text.Trim('"'), "" };
            }
            return new[] { text.Substring(0, end).Trim('"'), text.Substring(end + 1).Trim() };
        }

        public class MaintainConfiguration
        {
            public AnalysisConfiguration AnalysisSection { get; } = new AnalysisConfiguration();
        }

        public class AnalysisConfiguration
        {
            /// <summary>How many UEFI diagnostics results go into the PC state data.</summary>
            public int StateDataResultsMax { get; set; } = 5;

            /// <summary>How many days before the latest UEFI test its older results still count.</summary>
            public int UEFIResultsMaxDays { get; set; } = 100;
        }
    }
}
