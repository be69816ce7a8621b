/*
 * Carries a password between a SecureString and Base64 text. AsProtectedString encrypts the UTF-8
 * bytes with ProtectedData in machine scope, and Set with isProtected true reverses it, so the
 * text can be decrypted only on the same machine.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Brarovo.Deployment.CustomActions.Framework
{
    /// <summary>
    /// Передача пароля между действиями: защищённая форма - пароль, зашифрованный ProtectedData
    /// в области машины, в Base64.
    /// </summary>
    public static class SecureStringExtensions
    {
        public static void Set(this SecureString secureString, string value, bool isProtected)
        {
            var password = isProtected
                ? Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.LocalMachine))
                : value;
            // Clearing first makes the SecureString hold only the new password instead of
            // appending it to an old one.
            secureString.Clear();
            foreach (var c in password)
                secureString.AppendChar(c);
        }

        public static string AsProtectedString(this SecureString secureString)
        {
            if (secureString == null)
                return null;
            // The plain characters are copied to unmanaged memory; the finally block zeroes and
            // frees that memory even when encryption throws.
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(secureString);
            try
            {
                var password = Encoding.UTF8.GetBytes(Marshal.PtrToStringUni(pointer, secureString.Length));
                return Convert.ToBase64String(ProtectedData.Protect(password, null, DataProtectionScope.LocalMachine));
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}
