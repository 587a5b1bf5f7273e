using System;
using System.Configuration;
using System.Threading;
using System.Threading.Tasks;

namespace MinoVio.Support;

/// <summary>
/// Address is where packages are posted (the support server's technical-tickets route).
/// </summary>
public sealed class EvnoNoSupportSettings
{
    public string Address { get; set; } = "";
    public string ApiKey { get; set; } = "";

    public Uri Validate()
    {
        if (!Uri.TryCreate(Address, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0)
            throw new InvalidOperationException("Adresa serverului de suport trebuie să fie HTTPS, fără utilizator sau parolă.");
        if (string.IsNullOrWhiteSpace(ApiKey)) throw new InvalidOperationException("Cheia de suport nu este configurată.");
        return uri;
    }
}

/// <summary>
/// Reads the support address and key from App.config (SupportAddress, SupportApiKey). The store is
/// part of the callers' signature; nothing is read from it.
/// </summary>
public sealed class DefaultSupportSettingsService
{
    public DefaultSupportSettingsService(ProtectedSupportStore? store) { }

    public Task<EvnoNoSupportSettings> LoadAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new EvnoNoSupportSettings
        {
            Address = ConfigurationManager.AppSettings["SupportAddress"] ?? "",
            ApiKey = ConfigurationManager.AppSettings["SupportApiKey"] ?? ""
        });
    }
}
