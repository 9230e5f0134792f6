/*
 * Sends license requests as JSON posts and turns each outcome into a LicenseReply instead of an
 * exception. Both public methods go through PostAsync, which posts to the endpoint built for the
 * action, reads the body as text and sorts the response: 429 becomes RateLimited, a success status
 * with a parseable body becomes the parsed reply, any other status or body becomes ServerError,
 * and network failures or timeouts become Unreachable. TryParse accepts only a JSON object with a
 * boolean isValid, and message, payload and signature are optional strings. Property names are
 * matched without regard to case.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telvizo.Services.Account;
using Microsoft.Extensions.Logging;

namespace Telvizo.Services.Licensing;

/// <summary>
/// Talks to the Belrorel license server. Product requests go to the given action;
/// <c>validate</c> is the legacy fallback.
/// </summary>
public sealed class LicenseServerClient
{
    private readonly HttpClient _http;
    private readonly BelrorelEndpoints _endpoints;
    private readonly ILogger _logger;

    public LicenseServerClient(HttpClient http, BelrorelEndpoints endpoints, ILogger logger)
    {
        _http = http;
        _endpoints = endpoints;
        _logger = logger;
    }

    /// <summary>
    /// The product name is fixed and sent with the key, machine id and major version, while the
    /// action only selects the endpoint.
    /// </summary>
    public Task<LicenseReply> PostProductAsync(
        string action, string licenseKey, string machineId, int majorVersion,
        CancellationToken ct = default)
        => PostAsync(action, new ProductRequest(licenseKey, machineId, "telvizo", majorVersion), ct);

    /// <summary>
    /// The legacy body carries just the key and machine id, and it always goes to the validate
    /// action.
    /// </summary>
    public Task<LicenseReply> PostLegacyValidateAsync(
        string licenseKey, string machineId, CancellationToken ct = default)
        => PostAsync(
            "validate", new LegacyRequest(licenseKey, machineId), ct);

    private async Task<LicenseReply> PostAsync<T>(
        string action, T body, CancellationToken ct)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(
                _endpoints.LicenseEndpoint(action), body, ct);
            // The body is read before the status is checked so that error responses can still
            // supply their message.
            var raw = await response.Content.ReadAsStringAsync(ct);

            // 429 is its own outcome, not a bad key.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                return new LicenseReply(
                    LicenseReplyKind.RateLimited, false, ReadMessage(raw), null, null);

            // A success status whose body lacks a boolean isValid, such as {"isValid":"yes"},
            // falls through to ServerError.
            if (response.IsSuccessStatusCode && TryParse(raw, out var reply))
                return reply;

            // An error status and an unusable body both mean "not answered".
            _logger.LogWarning("License server {Action} returned {Status}",
                action, (int)response.StatusCode);
            return new LicenseReply(
                LicenseReplyKind.ServerError, false, ReadMessage(raw), null, null);
        }
        catch (Exception ex) when (
            (ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // The filter catches only when the caller's token is not cancelled. An HttpClient
            // timeout therefore becomes Unreachable, while a cancellation by the caller
            // propagates.
            _logger.LogWarning(ex, "License server {Action} unreachable", action);
            return new LicenseReply(LicenseReplyKind.Unreachable, false, null, null, null);
        }
    }

    /// <summary>
    /// Maps a body onto a reply. A body with no boolean <c>isValid</c> is not "no": it is a
    /// server that answered but did not answer about licensing.
    /// </summary>
    internal static bool TryParse(string json, out LicenseReply reply)
    {
        // The out value is set first, so every false return leaves an empty ServerError reply
        // behind.
        reply = new LicenseReply(LicenseReplyKind.ServerError, false, null, null, null);

        JsonDocument document;
        // Malformed JSON makes this return false rather than throw.
        try { document = JsonDocument.Parse(json); }
        catch (JsonException) { return false; }

        using (document)
        {
            var root = document.RootElement;
            // The root kind is checked first because TryGet enumerates object properties, which
            // would throw on an array or string root.
            if (root.ValueKind != JsonValueKind.Object ||
                !TryGet(root, "isValid", out var isValid) ||
                isValid.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return false;

            reply = new LicenseReply(
                LicenseReplyKind.Answered,
                isValid.GetBoolean(),
                Str(root, "message"),
                Str(root, "payload"),
                Str(root, "signature"));
            return true;
        }
    }

    /// <summary>
    /// The body may not be valid JSON at all, so it has to be read quietly rather than
    /// thrown past here.
    /// </summary>
    private static string? ReadMessage(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            // A non-object root yields null for the same reason.
            return document.RootElement.ValueKind == JsonValueKind.Object
                ? Str(document.RootElement, "message")
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A value that is present but not a string, such as a numeric message, reads as null.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => TryGet(e, name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool TryGet(JsonElement e, string name, out JsonElement value)
    {
        // This is a linear scan in which the first case-insensitive match wins. If a body has
        // "IsValid" before "isValid", the first one is used.
        foreach (var property in e.EnumerateObject())
        {
            if (!string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
            value = property.Value;
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>
    /// The JsonPropertyName attributes fix camelCase names on the wire, whatever serializer options
    /// the client uses.
    /// </summary>
    private sealed record ProductRequest(
        [property: JsonPropertyName("licenseKey")] string LicenseKey,
        [property: JsonPropertyName("machineId")] string MachineId,
        [property: JsonPropertyName("product")] string Product,
        [property: JsonPropertyName("majorVersion")] int MajorVersion);

    private sealed record LegacyRequest(
        [property: JsonPropertyName("licenseKey")] string LicenseKey,
        [property: JsonPropertyName("machineId")] string MachineId);
}
