namespace Telvizo.Services.Account;

/// <summary>
/// A non-persistent <see cref="ISecretStore"/> for headless/test use. Nothing written here
/// survives the process — it means "signed out after restart" rather than "token on disk".
/// </summary>
public sealed class InMemorySecretStore : ISecretStore
{
    /// <summary>
    /// Not synchronised, so concurrent use needs outside locking; Load returns the stored array
    /// itself, not a copy.
    /// </summary>
    readonly Dictionary<string, byte[]> _items = new();

    public byte[]? Load(string name) => _items.TryGetValue(name, out var data) ? data : null;

    public void Save(string name, byte[] data) => _items[name] = data;

    public void Delete(string name) => _items.Remove(name);
}
