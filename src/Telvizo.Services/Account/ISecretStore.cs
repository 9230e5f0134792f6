namespace Telvizo.Services.Account;

/// <summary>
/// A store of named secret blobs. Load gives null for a blob that is absent or can't be read;
/// Delete of a missing blob does nothing.
/// </summary>
public interface ISecretStore
{
    byte[]? Load(string name);
    void Save(string name, byte[] data);
    void Delete(string name);
}
