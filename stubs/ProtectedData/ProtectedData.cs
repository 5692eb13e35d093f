// Stand-in for Windows data protection (DPAPI): not the real one, and it protects nothing. It lets
// UploadAuthorization run on Linux in the tests: Protect marks the data as its own, and Unprotect
// refuses data it did not mark, as DPAPI refuses data another user protected.
namespace System.Security.Cryptography;

public static class ProtectedData
{
    private static readonly byte[] Mark = "stand-in DPAPI v1\n"u8.ToArray();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        return [.. Mark, .. userData];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (!encryptedData.AsSpan().StartsWith(Mark))
            throw new CryptographicException("The data was not protected by this user.");
        return encryptedData[Mark.Length..];
    }
}
