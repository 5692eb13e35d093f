// Stand-in for Windows data protection: see ProtectedData.cs.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}
