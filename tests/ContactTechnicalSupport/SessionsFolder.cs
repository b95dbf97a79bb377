using System;
using System.IO;

namespace ActiveHealth.Tests.ContactTechnicalSupport
{
    /// <summary>
    /// The support framework's data folder, where ActiveSessionManager keeps ActiveSessions.xml; it is
    /// removed again when the test created it, so other tests find the machine as they left it.
    /// </summary>
    public sealed class SessionsFolder : IDisposable
    {
        public static readonly string Path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/MellaDor/IXVEVO Support Framework";
        private readonly bool created = !Directory.Exists(Path);

        public SessionsFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public void Dispose()
        {
            if (created)
            {
                Directory.Delete(Path, true);
            }
        }
    }
}
