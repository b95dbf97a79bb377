using System.Diagnostics;
using System.IO;
using IXVEVO.Smarttce.TransferInterface.Utils;

namespace IXVEVO.SupportFramework.Common.Security
{
    /// <summary>
    /// The support framework's signature check: the project's one Authenticode signer check.
    /// </summary>
    public static class Validation
    {
        /// <summary>
        /// True only when the file is signed by IXVEVO and its certificate validates.
        /// </summary>
        public static bool VerifyHPSignature(string path)
        {
            return SecurityUtils.VerifyFileSignature(new FileInfo(path), SecurityUtils.HP_SIGNER_SUBJECT);
        }

        /// <summary>
        /// Starts the program with the arguments only when it carries IXVEVO's signature; false when
        /// it does not, and nothing runs.
        /// </summary>
        public static bool VerifyRun(string path, string[] arguments)
        {
            if (!VerifyHPSignature(path))
            {
                return false;
            }
            Process.Start(path, string.Join(" ", arguments));
            return true;
        }
    }
}
