using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using MinoVio.Core;
using Newtonsoft.Json;

namespace MinoVio.Support;

/// <summary>
/// Support files under the data folder, as JSON protected for the current user.
/// </summary>
public sealed class ProtectedSupportStore(string root)
{
    private string PathOf(string fileName) => Path.Combine(root, fileName);

    public T? ReadProtected<T>(string fileName) where T : class
    {
        var path = PathOf(fileName);
        if (!File.Exists(path)) return null;
        var json = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(File.ReadAllText(path)), null, DataProtectionScope.CurrentUser));
        return JsonConvert.DeserializeObject<T>(json);
    }

    public void WriteProtected<T>(string fileName, T value) => ConnectStore.AtomicWrite(PathOf(fileName),
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)), null, DataProtectionScope.CurrentUser)));
}
