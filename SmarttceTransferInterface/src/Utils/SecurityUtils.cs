using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement.Interfaces;

namespace IXVEVO.Smarttce.TransferInterface.Utils
{
    /// <summary>
    /// Authenticode and TLS certificate checks shared by the clients and the libraries above them.
    /// </summary>
    public static class SecurityUtils
    {
        private static readonly ILog LOG = Logging.GetLogger(typeof(SecurityUtils));

        public const string HP_SIGNER_SUBJECT = "CN=MellaDor Company, OU=IXVEVO Cyber Security, O=MellaDor Company, STREET=1 Example Street, L=Example City, S=CA, PostalCode=00000, C=US";

        /// <summary>
        /// True only when the file carries an Authenticode signature whose signer subject is
        /// signItemExpectedValue and whose certificate validates. An unsigned file gives false.
        /// </summary>
        public static bool VerifyFileSignature(FileInfo file, string signItemExpectedValue)
        {
            try
            {
                if (!file.Exists)
                {
                    LOG.WarnFormat("File {0} doesn't exist, its signature can't be verified", file.FullName);
                    return false;
                }
                var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(file.FullName));
                if (signer.Subject != signItemExpectedValue)
                {
                    LOG.WarnFormat("File {0} is signed by [{1}], expected [{2}]", file.FullName, signer.Subject, signItemExpectedValue);
                    return false;
                }
                return VerifyCertificate(signer, false);
            }
            catch (Exception e)
            {
                LOG.Warn($"File {file.FullName} isn't signed", e);
                return false;
            }
        }

        /// <summary>
        /// Builds the certificate's chain; checkRevocation asks the issuers whether it was revoked.
        /// </summary>
        public static bool VerifyCertificate(X509Certificate certificate, bool checkRevocation)
        {
            if (certificate == null)
            {
                return false;
            }
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = checkRevocation ? X509RevocationMode.Online : X509RevocationMode.NoCheck;
                bool valid = chain.Build(new X509Certificate2(certificate));
                if (!valid)
                {
                    foreach (var status in chain.ChainStatus)
                    {
                        LOG.WarnFormat("Certificate {0}: {1}", certificate.Subject, status.StatusInformation);
                    }
                }
                return valid;
            }
        }

        /// <summary>
        /// The next TLS connection this process opens is accepted only when the platform found no
        /// policy error and the server certificate validates.
        /// </summary>
        public static void AddCheckpointForNextConnection()
        {
            ServicePointManager.ServerCertificateValidationCallback = Checkpoint;
        }

        private static bool Checkpoint(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None && VerifyCertificate(certificate, true);
        }

        /// <summary>
        /// True when the assembly that called into the guarded library is signed by IXVEVO.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ValidateHPAssembly()
        {
            Assembly guarded = null;
            Assembly caller = null;
            foreach (StackFrame frame in new StackTrace().GetFrames())
            {
                Assembly assembly = frame.GetMethod()?.DeclaringType?.Assembly;
                if (assembly == null || assembly == typeof(SecurityUtils).Assembly)
                {
                    continue;
                }
                if (guarded == null)
                {
                    guarded = assembly;
                }
                else if (assembly != guarded)
                {
                    caller = assembly;
                    break;
                }
            }
            caller = caller ?? guarded;
            return caller != null && !string.IsNullOrEmpty(caller.Location)
                && VerifyFileSignature(new FileInfo(caller.Location), HP_SIGNER_SUBJECT);
        }
    }
}
