/*
 * Turns an entitlements JSON body into an EntitlementSet and round-trips that set through a
 * camelCase cache object. Parse reads the server's snake_case fields, while ToCache and FromCache
 * write and read the cache form. Both readers apply the same fallbacks: plan name from plan id,
 * source "free", not read-only, a 300-second cache age and account 0. The Get helpers return null
 * for an absent or wrongly typed field, and that null is what triggers each fallback.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Telvizo.Core.Models;

namespace Telvizo.Services.Account;

/// <summary>
/// Turns the <c>GET /api/v1/me/entitlements</c> body (and its cached equivalent) into an
/// <see cref="EntitlementSet"/>. Pure and deterministic.
///
/// Telvizo acts on what the server <b>grants</b>, not on raw numbers — <c>limits</c> is information,
/// never a switch to throw.
/// </summary>
public static class EntitlementParser
{
    /// <summary>Parse a live entitlements response. Returns null when the body is not one.</summary>
    public static EntitlementSet? Parse(string json, DateTime checkedAtUtc)
    {
        JsonObject? root;
        // Malformed JSON returns null, and so does valid JSON whose top level is not an object,
        // such as an array.
        try { root = JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { return null; }
        // Only the presence of the plan_id key is checked, so a null or non-string value still
        // passes and becomes "free" below.
        if (root is null || !root.ContainsKey("plan_id")) return null;
        if (root["entitlements"] is not JsonObject entitlements) return null;

        var granted = new HashSet<string>(StringComparer.Ordinal);
        var limits = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var (key, node) in entitlements)
        {
            if (node is not JsonObject entry) continue;
            var status = GetString(entry, "status");
            // Any non-empty status other than "denied" counts as granted. For example,
            // {"export":{"status":"trial","limit":5}} grants export with a limit of 5. A missing
            // or non-string status skips the entry.
            if (string.IsNullOrEmpty(status) || status == "denied") continue;   // fail closed
            granted.Add(key);
            // A limit is kept only for a granted entry; a fractional or string limit is dropped,
            // but the key stays granted.
            if (entry["limit"] is JsonValue lv && lv.TryGetValue(out long limit)) limits[key] = limit;
        }

        var plan = GetString(root, "plan_id") ?? "free";
        return new EntitlementSet
        {
            AccountId = GetInt(root, "account_id") ?? 0,
            PlanId = plan,
            PlanName = GetString(root, "plan_display_name") ?? plan,
            Source = GetString(root, "source") ?? "free",
            ReadOnly = GetBool(root, "read_only") ?? false,
            CacheMaxAgeSeconds = GetInt(root, "cache_max_age") ?? 300,
            Granted = granted,
            Limits = limits,
            CheckedAtUtc = DateTime.SpecifyKind(checkedAtUtc, DateTimeKind.Utc),
        };
    }

    /// <summary>Cache form. Stored in DPAPI, so the bytes themselves do not need signing.</summary>
    public static JsonObject ToCache(EntitlementSet set)
    {
        var limits = new JsonObject();
        // Ordinal sorting gives equal sets identical cache output, whatever order the dictionary
        // or set enumerates in.
        foreach (var (key, limit) in set.Limits.OrderBy(p => p.Key, StringComparer.Ordinal)) limits[key] = limit;

        return new JsonObject
        {
            ["accountId"] = set.AccountId,
            ["planId"] = set.PlanId,
            ["planName"] = set.PlanName,
            ["source"] = set.Source,
            ["readOnly"] = set.ReadOnly,
            ["cacheMaxAgeSeconds"] = set.CacheMaxAgeSeconds,
            ["granted"] = new JsonArray(set.Granted.OrderBy(g => g, StringComparer.Ordinal)
                                      .Select(g => (JsonNode?)g).ToArray()),
            ["limits"] = limits,
            ["checkedAtUtc"] = set.CheckedAtUtc.ToUniversalTime().ToString("o"),
        };
    }

    public static EntitlementSet? FromCache(JsonObject? obj)
    {
        if (obj is null) return null;
        var plan = GetString(obj, "planId");
        var checkedRaw = GetString(obj, "checkedAtUtc");
        // A cache entry without planId or with an unparsable timestamp is rejected whole, so the
        // caller sees it the same as no cache at all.
        if (plan is null || checkedRaw is null
            || !DateTime.TryParse(checkedRaw, null, System.Globalization.DateTimeStyles.RoundtripKind, out var checkedAt))
            return null;

        var granted = new HashSet<string>(StringComparer.Ordinal);
        // Non-string and empty items are skipped, not treated as grants.
        if (obj["granted"] is JsonArray arr)
            foreach (var node in arr)
                if (node is JsonValue v && v.TryGetValue<string>(out var g) && !string.IsNullOrEmpty(g)) granted.Add(g);

        var limits = new Dictionary<string, long>(StringComparer.Ordinal);
        if (obj["limits"] is JsonObject o)
            foreach (var (key, node) in o)
                if (node is JsonValue v && v.TryGetValue<long>(out var limit)) limits[key] = limit;

        return new EntitlementSet
        {
            AccountId = GetInt(obj, "accountId") ?? 0,
            PlanId = plan,
            PlanName = GetString(obj, "planName") ?? plan,
            Source = GetString(obj, "source") ?? "free",
            ReadOnly = GetBool(obj, "readOnly") ?? false,
            CacheMaxAgeSeconds = GetInt(obj, "cacheMaxAgeSeconds") ?? 300,
            Granted = granted,
            Limits = limits,
            CheckedAtUtc = checkedAt.ToUniversalTime(),
        };
    }

    static string? GetString(JsonObject o, string name)
        => o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// A fractional or out-of-range number yields null, so cache_max_age 1.5 falls back to 300.
    /// </summary>
    static int? GetInt(JsonObject o, string name)
        => o[name] is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;

    static bool? GetBool(JsonObject o, string name)
        => o[name] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
}
