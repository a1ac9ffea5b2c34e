using System.Threading.Tasks;

namespace Avalanche.SecretsManager.Core
{
    /// <summary>
    /// Reads or rotates the key of one resource and formats it as the secret to store.
    /// </summary>
    public interface IResourceManager
    {
        Task<string> GetFormattedConnectionStringAsync(AccessKeyType keyType, string authToken);

        Task<string> RegenerateConnectionStringAsync(string authToken);
    }
}
