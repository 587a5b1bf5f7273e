using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MinoVio.Core;

/// <summary>
/// Keeps the API token under the data folder, protected for the current user, apart from
/// settings.json.
/// </summary>
public sealed class TokenStore(string root)
{
    private readonly string path = Path.Combine(Path.GetFullPath(root), "token.dat");

    public string? Read() => File.Exists(path)
        ? Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(File.ReadAllText(path)), null, DataProtectionScope.CurrentUser))
        : null;

    public void Save(string token) => ConnectStore.AtomicWrite(path,
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser)));
}
