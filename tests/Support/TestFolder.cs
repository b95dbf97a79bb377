using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace ActiveHealth.Tests.Support
{
    /// <summary>A fresh temporary folder, deleted when disposed.</summary>
    public sealed class TestFolder : IDisposable
    {
        /// <summary>
        /// The program has log4net loaded before the transfer interface picks its logger; so do the
        /// tests, which all start with a folder.
        /// </summary>
        static TestFolder()
        {
            log4net.LogManager.GetLogger(typeof(TestFolder));
        }

        public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ah-tests", Guid.NewGuid().ToString("N"))).FullName;

        public string File(string name, string content)
        {
            string file = System.IO.Path.Combine(Path, name);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            System.IO.File.WriteAllText(file, content);
            return file;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
