/*
 * Reads and rotates the access keys of a Cosmos DB account through the fluent management library
 * and returns them as connection strings. Each string-token method builds a CosmosDBManager and
 * hands it to an overload that takes the manager. The tags supply the subscription, resource
 * group, account name and the key choice. The constructor's cancellation token is passed to every
 * remote call. A missing required tag throws KeyNotFoundException when it is indexed.
 */
using System;
using System.Collections.Generic;
using Microsoft.Azure.Management.CosmosDB.Fluent;
using System.Threading;
using System.Threading.Tasks;
using Avalanche.Common;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Authentication;
using Microsoft.Rest;

namespace Avalanche.SecretsManager.Core
{
    internal class DocumentDbManager : IResourceManager
    {
        IDictionary<string, string> _tags;
        private CancellationToken _cancellationToken;

        public DocumentDbManager(IDictionary<string, string> tags,CancellationToken cancellationToken)
        {
            Requires.NotNull(nameof(tags), tags);
            Requires.NotNull(nameof(cancellationToken), cancellationToken);
            _tags = tags;
            _cancellationToken = cancellationToken;
        }
        public async Task<string> RegenerateConnectionStringAsync(string authToken)
        {
            ICosmosDBManager cosmosDbManagementClient = InitializeClient(authToken);
            var response = await RegenerateConnectionStringAsync(cosmosDbManagementClient);
            return response;
        }

        public async Task<string> RegenerateConnectionStringAsync(ICosmosDBManager cosmosDBManager)
        {
            // When the secondaryKey tag passes the EqualsIgnoreCase test against "Primary", the
            // primary key is rotated; any other value rotates the secondary. For example, a tag
            // value of "Secondary" gives "secondary".
            string keyType = "Primary".EqualsIgnoreCase(_tags[TagKeys.secondaryKey]) ? "primary" : "secondary";
            await cosmosDBManager.CosmosDBAccounts.RegenerateKeyAsync(_tags[TagKeys.resourceGroup], _tags[TagKeys.resourceName], keyType, _cancellationToken);

            // Keys are listed after the regeneration has been awaited, so the string carries the
            // new value. The same tag test picks which master key goes in, so it matches the key
            // just rotated.
            var keysResponse = await cosmosDBManager.CosmosDBAccounts.ListKeysAsync(_tags[TagKeys.resourceGroup], _tags[TagKeys.resourceName], _cancellationToken);
            return "Primary".EqualsIgnoreCase(_tags[TagKeys.secondaryKey]) ? $"AccountEndpoint=https://{_tags[TagKeys.resourceName]}.documents.azure.com:443/;AccountKey={keysResponse.PrimaryMasterKey}" : $"AccountEndpoint=https://{_tags[TagKeys.resourceName]}.documents.azure.com:443/;AccountKey={keysResponse.SecondaryMasterKey}";
        }

        public async Task<string> GetFormattedConnectionStringAsync(AccessKeyType keyType, string authToken)
        {
            ICosmosDBManager cosmosDbManagementClient = InitializeClient(authToken);
            var response = await GetFormattedConnectionStringAsync(keyType, cosmosDbManagementClient);
            return response;
        }

        public async Task<string> GetFormattedConnectionStringAsync(AccessKeyType keyType, ICosmosDBManager cosmosDBManager)
        {
            // This only reads the keys and rotates nothing; any keyType other than Primary yields
            // the secondary master key.
            var response = await cosmosDBManager.CosmosDBAccounts.ListKeysAsync(_tags[TagKeys.resourceGroup], _tags[TagKeys.resourceName], _cancellationToken);

            if (keyType == AccessKeyType.Primary)
            {
                return $"AccountEndpoint=https://{_tags[TagKeys.resourceName]}.documents.azure.com:443/;AccountKey={response.PrimaryMasterKey}";
            }
            else
            {
                return $"AccountEndpoint=https://{_tags[TagKeys.resourceName]}.documents.azure.com:443/;AccountKey={response.SecondaryMasterKey}";
            }
        }

        private ICosmosDBManager InitializeClient(string authToken)
        {
            // The client is fixed to the global Azure cloud whatever the account's location, and
            // the raw token is wrapped in TokenCredentials.
            var builder = Microsoft.Azure.Management.ResourceManager.Fluent.Core.RestClient.Configure().WithEnvironment(AzureEnvironment.AzureGlobalCloud);
            var client = builder.WithCredentials(new AzureCredentials(new TokenCredentials(authToken), null, null, AzureEnvironment.AzureGlobalCloud)).Build();
            // The subscription comes from the tags, so each call targets the subscription named
            // there.
            var manager = new CosmosDBManager(client, _tags[TagKeys.subscriptionId]);

            return manager;
        }
    }
}
