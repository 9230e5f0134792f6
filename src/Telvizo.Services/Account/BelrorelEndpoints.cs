namespace Telvizo.Services.Account;

/// <summary>
/// Where the Belrorel locations are a deployment setting. Built-in defaults, optionally
/// overridden by env vars; overrides are honoured only over HTTPS.
/// </summary>
public sealed record BelrorelEndpoints
{
    public const string DefaultAuthority = "https://auth.account.example";
    public const string DefaultApiBase = "https://api.account.example";
    public const string DefaultLicenseBase = "https://license.account.example";

    /// <summary>Loopback redirect URIs are registered for exactly these paths.</summary>
    public const string CallbackPath = "/auth/callback";

    /// <summary>Pinned inside this type rather than at every call site.</summary>
    public const bool HttpsOnlyOverrides = true;

    // Product pages — not authority endpoints, so they are not env-overridable.
    public const string PricingUrl = "https://www.account.example/Pricing";
    /// <summary>
    /// Product pages stay fixed; FromEnvironment only rewrites Authority, ApiBase and LicenseBase.
    /// </summary>
    public const string BuyLicenseUrl = "https://www.account.example/Home/Telvizo";           // public product page (Buy a License)
    public const string ManageAccountUrl = "https://www.account.example/Account/Dashboard"; // Manage account

    /// <summary>The loopback redirect URI for one port.</summary>
    public static string RedirectUriFor(int port) => $"http://127.0.0.1:{port}{CallbackPath}";

    public Uri Authority { get; init; } = new(DefaultAuthority);
    public Uri ApiBase { get; init; } = new(DefaultApiBase);
    public Uri LicenseBase { get; init; } = new(DefaultLicenseBase);
    public string ClientId { get; init; } = "YOUR_CLIENT_ID";
    public string Scope { get; init; } = "openid email profile offline_access";
    /// <summary>
    /// Several fixed ports are offered because only registered loopback URIs are accepted; a caller
    /// can try the next when one is taken.
    /// </summary>
    public IReadOnlyList<int> LoopbackPorts { get; init; } = [53771, 53772, 53773, 53774];

    public Uri AuthorizeEndpoint => Combine(Authority, "/connect/authorize");
    public Uri TokenEndpoint => Combine(Authority, "/connect/token");
    public Uri EntitlementsEndpoint => Combine(ApiBase, "/api/v1/me/entitlements");
    public Uri LicenseEndpoint(string action) => Combine(LicenseBase, "/api/license/" + action);

    /// <summary>Overrides are honoured only over HTTPS; anything else is ignored.</summary>
    public static BelrorelEndpoints FromEnvironment() =>
        FromEnvironment(name => Environment.GetEnvironmentVariable(name), HttpsOnlyOverrides);

    /// <summary>
    /// Taking getEnv and httpsOnly as parameters lets tests supply a fake environment and the
    /// plain-HTTP case.
    /// </summary>
    public static BelrorelEndpoints FromEnvironment(Func<string, string?> getEnv, bool httpsOnly)
    {
        var defaults = new BelrorelEndpoints();
        return defaults with
        {
            Authority = Override(getEnv("BELROREL_AUTH_URL"), defaults.Authority, httpsOnly),
            ApiBase = Override(getEnv("BELROREL_API_URL"), defaults.ApiBase, httpsOnly),
            LicenseBase = Override(getEnv("BELROREL_LICENSE_URL") ?? getEnv("TELVIZO_LICENSE_SERVER_URL"),
                                   defaults.LicenseBase, httpsOnly),
        };
    }

    static Uri Override(string? value, Uri fallback, bool httpsOnly)
    {
        if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            || (httpsOnly && uri.Scheme != Uri.UriSchemeHttps))
            return fallback;
        return uri;
    }

    static Uri Combine(Uri baseUri, string path) => new(baseUri.GetLeftPart(UriPartial.Path).TrimEnd('/') + path);
}
