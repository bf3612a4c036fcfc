// Stand-in for the maker's HP.SupportFramework.Common.Security.WinTrust, a wrapper of Windows' trust provider.
// Nothing on this machine can verify an Authenticode signature, so no file is ever trusted.
namespace HP.SupportFramework.Common.Security
{
    public static class WinTrust
    {
        /// <summary>
        /// Checks that the file carries a valid signature of the maker: never here
        /// </summary>
        public static bool VerifyHPSignature(string path)
        {
            return false;
        }

        /// <summary>
        /// Checks that the file carries a valid embedded signature: never here
        /// </summary>
        public static bool VerifyEmbeddedSignature(string path)
        {
            return false;
        }
    }
}
