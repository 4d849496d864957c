namespace DataLens.Core.Licensing;

/// <summary>
/// Secure secret storage access abstraction.
/// </summary>
public interface ISecretStore
{
    /// <summary>Retrieves a secure secret by key.</summary>
    string? Get(string key);

    /// <summary>Persists a secure secret under the given key.</summary>
    void Set(string key, string value);

    /// <summary>Deletes a secure secret key.</summary>
    void Remove(string key);
}
