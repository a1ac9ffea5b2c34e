/*
 * Rotates the key of the resource that the tags describe and stores the new formatted secret in
 * Azure Key Vault. CreateResourceManager picks a manager by the resource type tag. That manager's
 * RegenerateConnectionStringAsync yields the secret, and a KeyVaultClient that signs in with the
 * application's certificate writes it under secretName.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Avalanche.Common;
using Microsoft.Azure.KeyVault;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

namespace Avalanche.SecretsManager.Core
{
    /// <summary>
    /// Rotates the key of the resource named by the tags and writes the result to a key vault,
    /// signing in to Azure AD with the application's certificate.
    /// </summary>
    public class SecretsManagementClient
    {
        IDictionary<string, string> _tags;

        /// <summary>
        /// Keeps the caller's dictionary itself, so later changes to it show up in the next
        /// CreateResourceManager call; null tags throw ArgumentNullException.
        /// </summary>
        public SecretsManagementClient(IDictionary<string, string> tags)
        {
            Requires.NotNull(nameof(tags), tags);
            _tags = tags;
        }

        /// <summary>
        /// Returns true once the vault has answered with the stored secret.
        /// </summary>
        public async Task<bool> CreateSecretAsync(string authToken, string vault, string keyVaultAdApplicationId, string thumbprint, string tenant, string secretName)
        {
            // The manager and the certificate are both found before the key is regenerated, so an
            // unknown type or a missing certificate throws while the resource's keys are still
            // untouched.
            var resourceManager = CreateResourceManager();
            var certificate = FindCertificate(thumbprint);
            var secretValue = await resourceManager.RegenerateConnectionStringAsync(authToken);

            // The callback runs when the vault asks for a token. It signs in at the authority
            // built from tenant, not at the one passed in, and asks for the resource that the
            // vault names.
            var keyVaultClient = new KeyVaultClient(async (authority, resource, scope) =>
            {
                var authenticationContext = new AuthenticationContext($"https://login.microsoftonline.com/{tenant}");
                var result = await authenticationContext.AcquireTokenAsync(resource, new ClientAssertionCertificate(keyVaultAdApplicationId, certificate));
                return result.AccessToken;
            });
            var secret = await keyVaultClient.SetSecretAsync($"https://{vault}.vault.azure.net/", secretName, secretValue);
            // True only if the vault echoes exactly the regenerated value, compared ordinally.
            return secret.Value == secretValue;
        }

        internal IResourceManager CreateResourceManager()
        {
            // A missing resourceType tag throws KeyNotFoundException from the indexer. The value
            // is lowercased before matching and, when nothing matches, appears as given in the
            // NotSupportedException.
            var resourceType = _tags[TagKeys.resourceType];
            switch (resourceType.ToLowerInvariant())
            {
                case ResourceType.storage:
                    return new StorageAccountManager(_tags);
                case ResourceType.redis:
                    return new RedisManager(_tags, CancellationToken.None);
                case ResourceType.eventHubs:
                    return new EventHubManager(_tags, CancellationToken.None);
                case ResourceType.notificationHubs:
                    return new NotificationHubManager(_tags, CancellationToken.None);
                case ResourceType.documentDb:
                    return new DocumentDbManager(_tags, CancellationToken.None);
                case ResourceType.serviceBus:
                    return new ServiceBusManager(_tags, CancellationToken.None);
                case ResourceType.encryptionKey:
                    return new EncryptionKeyManager();
                default:
                    throw new NotSupportedException($"Resource type {resourceType} is not supported.");
            }
        }

        internal static X509Certificate2 FindCertificate(string thumbprint)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                // validOnly is false, so expired or untrusted certificates match too; of several
                // matches, the first is used.
                var certificates = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                if (certificates.Count == 0)
                {
                    throw new InvalidOperationException($"No certificate with thumbprint {thumbprint} in the CurrentUser My store.");
                }
                return certificates[0];
            }
        }
    }
}
