using System;
using System.Security.Cryptography;
using System.Text;

namespace priteZaCommon.Model.Azure
{
    /// <summary>
    /// Reads the cloud secrets the settings keep protected for the current Windows user (DPAPI,
    /// UTF-16 text, Base64), as the program's settings page stores them.
    /// </summary>
    internal static class CloudSecret
    {
        private static readonly byte[] AdditionalEntropy = { 0, 0, 0, 0, 0 };

        public static string Unprotect(string protectedSecret)
        {
            if (string.IsNullOrEmpty(protectedSecret))
            {
                return null;
            }
            byte[] bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedSecret), AdditionalEntropy, DataProtectionScope.CurrentUser);
            return new UnicodeEncoding().GetString(bytes);
        }
    }
}
