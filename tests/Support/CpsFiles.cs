/*
 * Lays out a cached configuration as baseFolder\app\version\config.xml, with one CfgLabel element
 * for each name and value pair.
 */
using System.IO;
using System.Linq;

namespace ActiveHealth.Tests.Support
{
    /// <summary>Writes the cached configuration file the CPS reader expects.</summary>
    public static class CpsFiles
    {
        public static void Write(string baseFolder, string app, string version, params (string Name, string Value)[] labels)
        {
            string folder = Directory.CreateDirectory(Path.Combine(baseFolder, app, version)).FullName;
            // Names and values are inserted unescaped, so they must not hold XML special
            // characters.
            File.WriteAllText(Path.Combine(folder, "config.xml"),
                "<?xml version=\"1.0\"?><cfg:Config xmlns:cfg=\"http://cfgsvc.example/cfg/\">" +
                string.Concat(labels.Select(l => $"<cfg:CfgLabel name=\"{l.Name}\">{l.Value}</cfg:CfgLabel>")) +
                "</cfg:Config>");
        }
    }
}
