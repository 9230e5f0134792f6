using System.Security.Cryptography;
using System.Text;

namespace Telvizo.Services.Account;

/// <summary>
/// The production <see cref="ISecretStore"/>: bytes at rest go through DPAPI. The plaintext
/// never touches disk — only the protected blob does, written atomically (write-then-move).
///
/// DataProtectionScope.CurrentUser: the same Windows account only. Anything else would make one
/// login reachable from another credential.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DpapiSecretStore : ISecretStore
{
    /// <summary>Binds the blob to this format/version as well as to the user account.</summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Telvizo.Belrorel.Account.v1");

    readonly string _directory;

    public DpapiSecretStore(string directory) => _directory = directory;

    public byte[]? Load(string name)
    {
        var path = PathFor(name);
        if (!File.Exists(path)) return null;
        try
        {
            // The same Entropy must be passed to Unprotect as to Protect, or the blob will not
            // open.
            return ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            // A corrupt or other-user blob reads as absent instead of throwing to the caller.
            return null;   // unreadable / wrong scope — treated as signed-out
        }
        catch (IOException)
        {
            return null;
        }
    }

    public void Save(string name, byte[] data)
    {
        Directory.CreateDirectory(_directory);
        var protectedBytes = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
        var path = PathFor(name);
        var temp = path + ".tmp";
        // The temp file holds only protected bytes; the move replaces the old blob in one step, so
        // a crash leaves either the old or the new file.
        File.WriteAllBytes(temp, protectedBytes);
        File.Move(temp, path, overwrite: true);
    }

    public void Delete(string name)
    {
        // File.Delete does nothing on a missing file; an IO failure is swallowed.
        try { File.Delete(PathFor(name)); }
        catch (IOException) { }
    }

    string PathFor(string name) => Path.Combine(_directory, name);
}
