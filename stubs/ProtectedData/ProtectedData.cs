// Stand-in for Windows DPAPI (package System.Security.Cryptography.ProtectedData) off Windows, where the
// package throws PlatformNotSupportedException. Protect and Unprotect return the data unchanged: nothing
// is protected, so the stores run but their files are plain.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        => (byte[])userData.Clone();

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        => (byte[])encryptedData.Clone();
}
