/*
 * Keeps one random upload token per folder in a file encrypted with Windows DPAPI for the current
 * user. The first call creates and saves the token; later calls decrypt and return it.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace BelneLio;

public sealed record UploadAuthorization(string Token)
{
    private const string FileName = "upload-authorization.bin";

    // DPAPI keeps the local record unreadable to other users.
    public static UploadAuthorization LoadOrCreate(string hlsDir)
    {
        var path = Path.Combine(hlsDir, FileName);
        if (File.Exists(path))
        {
            var protectedJson = File.ReadAllBytes(path);
            var data = ProtectedData.Unprotect(protectedJson, null, DataProtectionScope.CurrentUser);
            // A file that cannot be decrypted throws instead of being replaced with a new token.
            return JsonSerializer.Deserialize<UploadAuthorization>(data) ?? throw new InvalidDataException("Invalid upload authorization");
        }
        // 32 random bytes become 64 lowercase hex characters.
        var created = new UploadAuthorization(Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant());
        created.Save(hlsDir);
        return created;
    }

    private void Save(string hlsDir)
    {
        var path = Path.Combine(hlsDir, FileName);
        var encoded = ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this)), null, DataProtectionScope.CurrentUser);
        // Writing a temporary file and then moving it over the target means a crash mid-write
        // leaves no partial record.
        File.WriteAllBytes(path + ".tmp", encoded);
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
