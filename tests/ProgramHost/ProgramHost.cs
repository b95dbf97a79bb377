using System.Linq;
using IXVEVO.ActiveHealth.Commons.Security;
using IXVEVO.ActiveHealth.Core;

namespace ActiveHealth.Tests.ProgramHost
{
    /// <summary>
    /// Starts Program as ActiveHealthMain.Main does once its DLL hash table has passed, which a
    /// build of these sources never does: "run" for the full run (its signature check stays on with
    /// "run-checked"), "install-service" for --install-service. The host isn't signed, so the hash
    /// store is read the way the tests read it. The process ends with the program's exit code.
    /// </summary>
    public static class ProgramHost
    {
        public static void Main(string[] args)
        {
            string[] programArgs = args.Skip(1).ToArray();
            HashStore.Instance.LoadHashesFromFile();
            switch (args[0])
            {
                case "run":
                    new Program(programArgs, true, true, false).Run();
                    break;
                case "run-checked":
                    new Program(programArgs, true, true, true).Run();
                    break;
                case "install-service":
                    new Program(programArgs, true, false, false).InstallService();
                    break;
            }
        }
    }
}
