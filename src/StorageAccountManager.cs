/*
 * Reads and rotates storage account keys through the Microsoft.Azure.Management.Storage client.
 * The subscription id goes into TokenCloudCredentials instead of a client property. No
 * cancellation token is used. Both paths return "accountName;key" rather than a full connection
 * string, so the consumer of that value must build the final form.
 */
using System.Collections.Generic;
using Microsoft.Azure;
using Microsoft.Azure.Management.Storage;
using Microsoft.Rest;
using System;
using System.Threading.Tasks;
using Avalanche.Common;
using Microsoft.Azure.Management.Storage.Models;

namespace Avalanche.SecretsManager.Core
{
    internal class StorageAccountManager : IResourceManager
    {
        IDictionary<string, string> _tags;

        /// <summary>
        /// The tags are stored without checks, so a missing key only surfaces as
        /// KeyNotFoundException when first indexed.
        /// </summary>
        public StorageAccountManager(IDictionary<string, string> tags)
        {
            _tags = tags;
        }

        public async Task<string> RegenerateConnectionStringAsync(string authToken)
        {
            var storageManagementClient = InitializeClient(_tags[TagKeys.subscriptionId], authToken);
            var response = await RegenerateConnectionStringAsync(storageManagementClient);

            return response;
        }

        public async Task<string> RegenerateConnectionStringAsync(StorageManagementClient storageManagementClient)
        {
            string accessKey = string.Empty;
            // Storage names its two keys "key1" and "key2": a secondaryKey tag passing the
            // EqualsIgnoreCase test against "Primary" rotates key1, and anything else rotates
            // key2.
            var response = await storageManagementClient.StorageAccounts.RegenerateKeyAsync(_tags[TagKeys.resourceGroup], _tags[TagKeys.resourceName],
                ("Primary".EqualsIgnoreCase(_tags[TagKeys.secondaryKey])) ? "key1" : "key2");
            // If the status is not OK, accessKey stays empty and the result is just the account
            // name with a trailing semicolon, for example "acct;".
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                accessKey = ("Primary".EqualsIgnoreCase(_tags[TagKeys.secondaryKey])) ? response.StorageAccountKeys.Key1 : response.StorageAccountKeys.Key2;
            }
            // For account "acct" and key "k", this returns "acct;k".
            return _tags[TagKeys.resourceName] + ';' + accessKey;
        }

        public async Task<string> GetFormattedConnectionStringAsync(AccessKeyType keyType, string authToken)
        {
            var storageManagementClient = InitializeClient(_tags[TagKeys.subscriptionId], authToken);
            var response = await GetFormattedConnectionStringAsync(keyType, storageManagementClient);
            return response;
        }


        public async Task<string> GetFormattedConnectionStringAsync(AccessKeyType keyType, StorageManagementClient storageManagementClient)
        {
            string accessKey = string.Empty;
            var response = await storageManagementClient.StorageAccounts.ListKeysAsync(_tags[TagKeys.resourceGroup], _tags[TagKeys.resourceName]);
            // Primary maps to Key1; any other keyType maps to Key2.
            if (keyType == AccessKeyType.Primary)
            {
                accessKey = response.StorageAccountKeys.Key1;
            }
            else
            {
                accessKey = response.StorageAccountKeys.Key2;
            }
            return _tags[TagKeys.resourceName] + ';' + accessKey;
        }
        private StorageManagementClient InitializeClient(string subscriptionId, string authToken)
        {
            var tokenCredentials = new TokenCloudCredentials(subscriptionId, authToken);
            var storageManagementClient = new StorageManagementClient(tokenCredentials);
            return storageManagementClient;
        }
    }
}
