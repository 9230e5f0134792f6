using System.Net;
using System.Text;

namespace Telvizo.Services.Account;

/// <summary>
/// The browser's return from the authority — a loopback redirect to
/// <c>http://127.0.0.1:&lt;port&gt;/auth/callback?code=&amp;state=</c>.
///
/// Pure over the raw request text, apart from <see cref="Page"/>; this never reads the network or the clock.
/// </summary>
public sealed record LoopbackCallback(bool IsCallback, string? Code, string? State, string? Error)
{
    public static readonly LoopbackCallback NotCallback = new(false, null, null, null);

    /// <summary>
    /// Parse the request line (and whatever headers arrived). Anything that is not
    /// <c>GET /auth/callback</c> comes back <see cref="NotCallback"/>.
    /// </summary>
    public static LoopbackCallback Parse(string rawRequest)
    {
        if (string.IsNullOrEmpty(rawRequest)) return NotCallback;

        // Take everything up to the first line end; Trim drops a trailing \r.
        var lineEnd = rawRequest.IndexOf('\n');
        // Splitting on '\n' and trimming handles both "\r\n" and bare "\n" line ends.
        var firstLine = (lineEnd < 0 ? rawRequest : rawRequest[..lineEnd]).Trim();

        var parts = firstLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Method match is case-sensitive: "get" is not a callback.
        if (parts.Length < 2 || parts[0] != "GET") return NotCallback;

        var target = parts[1];
        var question = target.IndexOf('?');
        var path = question < 0 ? target : target[..question];
        // Path compare is ordinal and happens before decoding, so an escaped path such as
        // "/auth%2Fcallback" is rejected.
        if (!string.Equals(path, "/auth/callback", StringComparison.Ordinal)) return NotCallback;

        string? code = null, state = null, error = null;
        if (question >= 0)
        {
            // Only the query after the first '?' is read; a '#' fragment never reaches the server
            // from a browser.
            foreach (var pair in target[(question + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                // A pair with no '=' decodes to its key with an empty value, which NullIfEmpty
                // later turns into null.
                var key = Decode(eq < 0 ? pair : pair[..eq]);
                var value = eq < 0 ? string.Empty : Decode(pair[(eq + 1)..]);
                switch (key)
                {
                    // First occurrence wins, so a repeated code or state later in the query cannot
                    // replace the first one.
                    case "code":  code ??= value; break;
                    case "state": state ??= value;  break;
                    case "error": error ??= value;  break;
                }
            }
        }
        // IsCallback is true even when code, state and error are all absent; callers must check
        // the fields.
        return new LoopbackCallback(true, NullIfEmpty(code), NullIfEmpty(state), NullIfEmpty(error));
    }

    /// <summary>A minimal static page for the tab the browser ends up on.</summary>
    public static byte[] Page(string heading, string body)
    {
        var html = "<!doctype html><html><head><meta charset=\"utf-8\"><title>Telvizo</title>" +
            "<style>body{font-family:Segoe UI,Arial,sans-serif;background:#1f1f23;color:#eee;" +
            "display:flex;align-items:center;justify-content:center;height:100vh;margin:0}" +
            "div{max-width:420px;text-align:center}h1{font-size:20px}p{color:#bbb}</style></head>" +
            $"<body><div><h1>{WebUtility.HtmlEncode(heading)}</h1><p>{WebUtility.HtmlEncode(body)}</p></div></body></html>";
        var bytes = Encoding.UTF8.GetBytes(html);
        // Content-Length counts UTF-8 bytes of the body, not characters, so non-ASCII headings
        // stay correctly framed.
        var header = Encoding.ASCII.GetBytes(
            "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nConnection: close\r\n" +
            $"Cache-Control: no-store\r\nContent-Length: {bytes.Length}\r\n\r\n");
        var result = new byte[header.Length + bytes.Length];
        header.CopyTo(result, 0);
        bytes.CopyTo(result, header.Length);
        return result;
    }

    public static readonly byte[] NotFound = Encoding.ASCII.GetBytes(
        "HTTP/1.1 404 Not Found\r\nConnection: close\r\nContent-Length: 0\r\n\r\n");

    static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

    static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;
}
