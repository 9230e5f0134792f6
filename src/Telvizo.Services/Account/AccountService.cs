using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Telvizo.Services.Account;

/// <summary>
/// The Belrorel account session. OAuth 2.0 authorization code with PKCE
/// against the shared Belrorel tenant: a browser round-trip to a loopback redirect, long-lived
/// refresh token in the same protected-string store as the licence, short-lived access tokens
/// that never leave memory, and the entitlement endpoint's decision cached alongside the refresh
/// token for offline use.
///
/// Thread-safety: token refresh is serialised behind a lock so concurrent callers share one
/// refresh round-trip.
/// </summary>
public sealed class AccountService : IAccountService, IDisposable
{
    /// <summary>File the refresh token is stored under in the protected-string store.</summary>
    public const string StoreName = "account.dat";

    /// <summary>How long a sign-in browser round-trip may stay open before it is abandoned.</summary>
    public static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);

    /// <summary>Refresh an access token once it is this close to expiry, so checks in flight keep working.</summary>
    private static readonly TimeSpan AccessTokenLeeway = TimeSpan.FromMinutes(10);

    private readonly HttpClient _http;
    private readonly ISecretStore _store;
    private readonly BelrorelEndpoints _endpoints;
    private readonly ILogger<AccountService> _logger;
    private readonly Func<DateTime> _clock;
    private readonly Func<Uri, bool> _openBrowser;

    private readonly SemaphoreSlim _tokenLock = new(1, 1);
    private string? _refreshToken;
    private string? _accessToken;
    private DateTime _accessTokenExpiresUtc;
    private CancellationTokenSource? _signInCts;
    private bool _signInCancelledByUser;

    /// <param name="clock">Overridable clock so tests don't have to wait on real expiry; defaults to UTC now.</param>
    /// <param name="openBrowser">
    /// Launches the authorize URL; defaults to the system handler. Returning <c>false</c> fails
    /// the sign-in with a message rather than leaving it waiting forever.
    /// </param>
    public AccountService(
        HttpClient http,
        ISecretStore store,
        BelrorelEndpoints endpoints,
        ILogger<AccountService> logger,
        Func<DateTime>? clock = null,
        Func<Uri, bool>? openBrowser = null)
    {
        _http = http;
        _store = store;
        _endpoints = endpoints;
        _logger = logger;
        _clock = clock ?? (() => DateTime.UtcNow);
        _openBrowser = openBrowser ?? OpenInSystemBrowser;
    }

    public bool IsSignedIn => !string.IsNullOrEmpty(_refreshToken);
    public bool IsSigningIn => _signInCts != null;
    public string? Email { get; private set; }
    public string? DisplayName { get; private set; }
    public EntitlementSet? Entitlements { get; private set; }

    public event EventHandler? Changed;

    public Task LoadAsync()
    {
        // A corrupt store just means signed out; never let it take the app down.
        try
        {
            var bytes = _store.Load(StoreName);
            if (bytes != null && JsonNode.Parse(bytes) is JsonObject root)
            {
                _refreshToken = root["refreshToken"]?.GetValue<string>();
                Email = root["email"]?.GetValue<string>();
                DisplayName = root["name"]?.GetValue<string>();
                Entitlements = string.IsNullOrEmpty(_refreshToken)
                    ? null
                    : EntitlementParser.FromCache(root["entitlements"] as JsonObject);
            }
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException
            or InvalidOperationException or FormatException)
        {
            _logger.LogWarning(ex, "Stored Belrorel sign-in is unreadable; treating as signed out");
            _refreshToken = null;
            Entitlements = null;
        }
        return Task.CompletedTask;
    }

    public async Task<LicenseValidationResult> SignInAsync(CancellationToken ct = default)
    {
        // Only one sign-in may run at a time; a second call fails at once instead of opening
        // another browser round-trip.
        if (_signInCts != null)
        {
            return LicenseValidationResult.Failure("A sign-in is already in progress in your browser.");
        }

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source ends the wait after the sign-in timeout even if the caller never
        // cancels; the catch below tells this apart from a user cancellation.
        cts.CancelAfter(SignInTimeout);
        _signInCts = cts;
        TcpListener? listener = null;
        try
        {
            // Open the loopback listener first so the port in the redirect is the one we hold.
            int port = 0;
            // The first loopback port that binds wins. Exclusive use stops another process from
            // sharing the port and receiving the redirect.
            foreach (var candidate in _endpoints.LoopbackPorts)
            {
                try
                {
                    var tcp = new TcpListener(IPAddress.Loopback, candidate) { ExclusiveAddressUse = true };
                    tcp.Start();
                    listener = tcp;
                    port = candidate;
                    break;
                }
                catch (SocketException)
                {
                    // Port already in use — try the next one.
                }
            }
            if (listener == null)
            {
                return LicenseValidationResult.Failure(
                    $"Telvizo couldn't open a local port for the sign-in (ports {string.Join(", ", _endpoints.LoopbackPorts)} are in use). Close other apps and try again.");
            }

            var verifier = Pkce.CreateVerifier();
            var state = Pkce.CreateState();
            var redirectUri = BelrorelEndpoints.RedirectUriFor(port);
            var authorizeUrl = Pkce.BuildAuthorizeUrl(
                _endpoints.AuthorizeEndpoint, _endpoints.ClientId, redirectUri, _endpoints.Scope, Pkce.ChallengeFor(verifier), state);

            // Raised after the listener is bound and the in-progress source is set, so listeners
            // see IsSigningIn become true before the browser opens.
            OnChanged();
            if (!_openBrowser(authorizeUrl))
            {
                return LicenseValidationResult.Failure("Couldn't open your web browser.");
            }

            var callback = await WaitForCallbackAsync(listener, state, cts.Token);
            // The listener is stopped and cleared as soon as the callback arrives, so the finally
            // block does not stop it a second time.
            listener.Stop();
            listener = null;

            // A callback with neither an error nor a code is reported as "no code". Only
            // access_denied counts as a user cancellation.
            if (callback.Error != null || callback.Code == null)
            {
                return LicenseValidationResult.Failure(
                    callback.Error == "access_denied"
                        ? "Sign-in was cancelled."
                        : $"Belrorel didn't complete the sign-in ({callback.Error ?? "no code"}).");
            }

            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["client_id"] = _endpoints.ClientId,
                ["code"] = callback.Code,
                ["redirect_uri"] = redirectUri,
                ["code_verifier"] = verifier,
            };
            // The caller's token is passed here, not the timed source, so the token exchange is
            // not cut short by the browser timeout.
            var result = await RequestTokensAsync(form, fromRefresh: false, ct);
            switch (result)
            {
                case TokenOutcome.Ok:
                    // Saved before the entitlement check so the refresh token persists even if
                    // that check fails. RequestTokensAsync skips its own save for the initial
                    // sign-in.
                    Save();
                    await RefreshEntitlementsAsync(ct);
                    _logger.LogInformation("Signed in to Belrorel");
                    return LicenseValidationResult.Success();
                case TokenOutcome.Unreachable:
                    return LicenseValidationResult.Failure(
                        "Couldn't reach Belrorel to finish the sign-in. Check your connection and try again.");
                default:
                    return LicenseValidationResult.Failure(
                        "Belrorel didn't accept the sign-in. Please try again.");
            }
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation or CancelSignIn reads as "cancelled"; anything else here is the
            // five-minute timeout.
            return LicenseValidationResult.Failure(
                ct.IsCancellationRequested || _signInCancelledByUser
                    ? "Sign-in was cancelled."
                    : "Sign-in wasn't completed in the browser. Try again when you're ready.");
        }
        finally
        {
            listener?.Stop();
            // Clearing these in finally resets the guard on every exit path, so a later sign-in
            // can start.
            _signInCts = null;
            _signInCancelledByUser = false;
            OnChanged();
        }
    }

    public void CancelSignIn()
    {
        if (_signInCts == null)
        {
            return;
        }
        _signInCancelledByUser = true;
        try
        {
            // The source may already be disposed if the sign-in finished between the null check
            // and this call; that race is ignored.
            _signInCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Accepts HTTP requests on the loopback listener until one carries our OAuth redirect (a stray
    /// request such as a favicon fetch must not consume the sign-in). Always answers with a small
    /// page so the browser tab doesn't spin.
    /// </summary>
    private static async Task<LoopbackCallback> WaitForCallbackAsync(
        TcpListener listener, string expectedState, CancellationToken ct)
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync(ct);
            using (client)
            {
                var stream = client.GetStream();
                await using (stream)
                {
                    string request;
                    using (var requestCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        // Give up on a connection that never sends a request line.
                        requestCts.CancelAfter(TimeSpan.FromSeconds(10));
                        try
                        {
                            request = await ReadRequestHeadAsync(stream, requestCts.Token);
                        }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                        {
                            // A slow or silent connection drops only that connection. The outer
                            // token still ends the whole wait when it fires.
                            continue;
                        }
                        catch (IOException)
                        {
                            continue;
                        }
                    }

                    var callback = LoopbackCallback.Parse(request);
                    var final = false;
                    byte[] page;
                    // Replies that are not final keep the loop accepting, so a stray request or a
                    // mismatched state cannot end the sign-in.
                    if (!callback.IsCallback)
                    {
                        // Not our redirect: answer so the browser stops waiting, keep listening.
                        page = LoopbackCallback.NotFound;
                    }
                    else if (!Pkce.StateMatches(expectedState, callback.State))
                    {
                        page = LoopbackCallback.Page(
                            "Sign-in couldn't be completed",
                            "This sign-in link doesn't match the one Telvizo started. Please try again from Telvizo.");
                    }
                    else if (callback.Error != null || callback.Code == null)
                    {
                        page = LoopbackCallback.Page(
                            "Sign-in was cancelled",
                            "You can close this window and return to Telvizo.");
                        // An error callback with a matching state is final and is returned, so
                        // SignInAsync can report the error.
                        final = true;
                    }
                    else
                    {
                        page = LoopbackCallback.Page(
                            "You're signed in",
                            "You can close this window and return to Telvizo.");
                        final = true;
                    }
                    try
                    {
                        await stream.WriteAsync(page, ct);
                    }
                    catch (IOException)
                    {
                        // The browser tab closed before the page landed; nothing to report.
                    }
                    if (final)
                    {
                        return callback;
                    }
                }
            }
        }
    }

    /// <summary>Reads the request head (up to the first line break or 8 KB) as text.</summary>
    private static async Task<string> ReadRequestHeadAsync(Stream stream, CancellationToken ct)
    {
        var buffer = new byte[8192];
        var total = 0;
        // The read stops at the first newline or at 8192 bytes, whichever comes first, so only the
        // request line is guaranteed complete.
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total), ct);
            if (read == 0)
            {
                break;
            }
            total += read;
            // The whole received range is scanned on every read, so a newline split across reads
            // is still found.
            if (Array.IndexOf(buffer, (byte)'\n', 0, total) >= 0)
            {
                break;
            }
        }
        return Encoding.ASCII.GetString(buffer, 0, total);
    }

    public Task SignOutAsync()
    {
        // A running sign-in is cancelled first so it cannot save a fresh token after the store is
        // deleted.
        CancelSignIn();
        _refreshToken = null;
        _accessToken = null;
        _accessTokenExpiresUtc = default;
        Email = null;
        DisplayName = null;
        Entitlements = null;
        _store.Delete(StoreName);
        _logger.LogInformation("Signed out of Belrorel");
        OnChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// POSTs to the token endpoint and adopts the result. A 4xx refusal means the stored refresh
    /// token is rejected (revoked, replaced); transport failure means we couldn't ask.
    /// </summary>
    private async Task<TokenOutcome> RequestTokensAsync(
        Dictionary<string, string> form, bool fromRefresh, CancellationToken ct)
    {
        HttpResponseMessage response;
        string body;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _endpoints.TokenEndpoint)
            {
                Content = new FormUrlEncodedContent(form),
            };
            response = await _http.SendAsync(request, ct);
            body = await response.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Belrorel token endpoint unreachable");
            return TokenOutcome.Unreachable;
        }

        using (response)
        {
            JsonObject? root = null;
            try
            {
                root = JsonNode.Parse(body) as JsonObject;
            }
            catch (System.Text.Json.JsonException)
            {
            }

            if (response.IsSuccessStatusCode)
            {
                var access = root?["access_token"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(access))
                {
                    _accessToken = access;
                    // A missing or non-integer expires_in falls back to one hour. A 3600 s
                    // lifetime is treated as stale after 50 minutes because of the leeway.
                    var expiresIn = root?["expires_in"] is JsonValue last && last.TryGetValue<int>(out var seconds) ? seconds : 3600;
                    _accessTokenExpiresUtc = _clock().AddSeconds(expiresIn);
                    // Refresh-token rotation: keep whichever token the server now hands back.
                    var refresh = root?["refresh_token"]?.GetValue<string>();
                    // A response without a refresh_token keeps the current one.
                    if (!string.IsNullOrEmpty(refresh))
                    {
                        _refreshToken = refresh;
                    }
                    // Identity for the Account page; never load-bearing elsewhere.
                    var idToken = root?["id_token"]?.GetValue<string>();
                    if (!string.IsNullOrEmpty(idToken) && DecodeJwtPayload(idToken) is { } claims)
                    {
                        // Claims that are absent keep the previous values instead of blanking
                        // them.
                        Email = claims["email"]?.GetValue<string>() ?? Email;
                        DisplayName = claims["name"]?.GetValue<string>() ?? DisplayName;
                    }
                    // The initial sign-in owns the save (it also carries the entitlement check);
                    // a refresh-token rotation persists itself so wake-from-sleep refreshes survive.
                    if (fromRefresh)
                    {
                        Save();
                    }
                    return TokenOutcome.Ok;
                }
            }

            var statusCode = (int)response.StatusCode;
            _logger.LogWarning("Belrorel token endpoint returned {Status}", statusCode);
            // A 2xx response without an access token also lands here and is classed as
            // unreachable. Only 4xx means refused and leads to sign-out.
            return statusCode is >= 400 and < 500 ? TokenOutcome.Refused : TokenOutcome.Unreachable;
        }
    }

    /// <summary>Returns a usable access token, refreshing under the lock when the cached one is stale.</summary>
    private async Task<string?> EnsureAccessTokenAsync(CancellationToken ct)
    {
        await _tokenLock.WaitAsync(ct);
        try
        {
            // The token is reused only while more than the ten-minute leeway remains before
            // expiry; otherwise it is refreshed.
            if (!string.IsNullOrEmpty(_accessToken) && _accessTokenExpiresUtc - _clock() > AccessTokenLeeway)
            {
                return _accessToken;
            }
            if (string.IsNullOrEmpty(_refreshToken))
            {
                return null;
            }
            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["client_id"] = _endpoints.ClientId,
                ["refresh_token"] = _refreshToken!,
            };
            var result = await RequestTokensAsync(form, fromRefresh: true, ct);
            switch (result)
            {
                case TokenOutcome.Ok:
                    return _accessToken;
                case TokenOutcome.Refused:
                    // The refresh token is gone for good (revoked, replaced): signed out, and the
                    // caller degrades to the offline grace period as with a signed-out account.
                    _logger.LogWarning("Belrorel refused the refresh token; signing out");
                    // SignOutAsync takes no lock, so calling it while holding _tokenLock does not
                    // deadlock.
                    await SignOutAsync();
                    return null;
                default:
                    // Unreachable keeps the refresh token, so a later call can retry once the
                    // network returns.
                    return null;
            }
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    public async Task<bool> RefreshEntitlementsAsync(CancellationToken ct = default)
    {
        if (!IsSignedIn)
        {
            return false;
        }

        // At most two passes: the second exists only for the 401 retry below.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            string? token;
            try
            {
                token = await EnsureAccessTokenAsync(ct);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            if (token == null)
            {
                return false;
            }

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, _endpoints.EntitlementsEndpoint);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var response = await _http.SendAsync(request, ct);
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && attempt == 0)
                {
                    // The cached access token may have been revoked early — refresh once and retry.
                    _accessToken = null;
                    continue;
                }
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Entitlement check returned {Status}", (int)response.StatusCode);
                    return false;
                }
                var body = await response.Content.ReadAsStringAsync(ct);
                var parsed = EntitlementParser.Parse(body, _clock());
                if (parsed == null)
                {
                    _logger.LogWarning("Entitlement response was not understood");
                    return false;
                }
                Entitlements = parsed;
                // A successful check is persisted so the entitlements stay usable offline.
                Save();
                OnChanged();
                return true;
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Entitlement check failed; cached entitlements stay in force");
                return false;
            }
        }
        return false;
    }

    /// <summary>Persists the refresh token with the cached entitlements in the protected-string store.</summary>
    private void Save()
    {
        // Nothing is written without a refresh token, so a signed-out state never overwrites the
        // store with empty data.
        if (string.IsNullOrEmpty(_refreshToken))
        {
            return;
        }
        var root = new JsonObject
        {
            ["refreshToken"] = _refreshToken,
            ["email"] = Email,
            ["name"] = DisplayName,
            ["entitlements"] = Entitlements != null ? EntitlementParser.ToCache(Entitlements) : null,
        };
        try
        {
            _store.Save(StoreName, Encoding.UTF8.GetBytes(root.ToJsonString()));
        }
        catch (Exception ex)
        {
            // A storage failure is only logged. The session keeps working in memory but does not
            // survive a restart.
            _logger.LogWarning(ex, "Couldn't store the Belrorel sign-in");
        }
    }

    /// <summary>
    /// Reads the (unverified) payload of a JWT purely for display — never an authorisation decision,
    /// so signature verification isn't needed here. Returns <c>null</c> when it isn't a JWT.
    /// </summary>
    internal static JsonObject? DecodeJwtPayload(string jwt)
    {
        var parts = jwt.Split('.');
        // Anything other than exactly three dot-separated segments is not treated as a JWT.
        if (parts.Length != 3)
        {
            return null;
        }
        try
        {
            return JsonNode.Parse(Pkce.FromBase64Url(parts[1])) as JsonObject;
        }
        catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>Default browser launcher: the system URL/file handler.</summary>
    private static bool OpenInSystemBrowser(Uri url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);

    public void Dispose()
    {
        // Cancelling here ends a pending sign-in before the lock is disposed.
        CancelSignIn();
        _tokenLock.Dispose();
    }

    private enum TokenOutcome
    {
        Ok,
        Refused,
        Unreachable,
    }
}
