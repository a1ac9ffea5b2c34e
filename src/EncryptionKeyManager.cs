/*
 * Stands in for a resource manager where no Azure resource exists. Reading an existing value is
 * not supported. "Regenerating" creates a fresh random AES key and returns it in Base64, ignoring
 * the token.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Avalanche.SecretsManager.Core
{
    public class EncryptionKeyManager : IResourceManager
    {
        public Task<string> GetFormattedConnectionStringAsync(AccessKeyType keyType, string authToken)
        {
            throw new NotSupportedException();
        }

        public Task<string> RegenerateConnectionStringAsync(string authToken)
        {
            var encryptionKey = new AesCryptoServiceProvider();
            encryptionKey.GenerateKey();

            return Task.Run(() =>
            {
                // The provider is disposed inside the task, after its key has been read.
                using (encryptionKey)
                {
                    return Convert.ToBase64String(encryptionKey.Key);
                }
            });
        }
    }
}
