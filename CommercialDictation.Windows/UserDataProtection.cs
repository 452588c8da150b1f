using System.Security.Cryptography;

namespace CommercialDictation.Windows;

/// <summary>Encrypts saved files for the signed-in Windows user (DPAPI).</summary>
public static class UserDataProtection
{
    public static byte[] Protect(byte[] plain) => ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);

    public static byte[] Unprotect(byte[] encrypted) => ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
}
