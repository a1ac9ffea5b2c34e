// Stands in for Microsoft.Azure.Management.Storage and the TokenCloudCredentials of Microsoft.Azure.Common, which the
// registry does not serve: only the members that StorageAccountManager calls, handing on to the served inner client
// of Microsoft.Azure.Management.Storage.Fluent.
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Azure.Management.Storage.Fluent;
using Microsoft.Azure.Management.Storage.Fluent.Models;
using Microsoft.Azure.Management.Storage.Models;
using Microsoft.Rest;
using Microsoft.Rest.Azure;
using InnerClient = Microsoft.Azure.Management.Storage.Fluent.StorageManagementClient;

namespace Microsoft.Azure
{
    /// <summary>
    /// A bearer token together with the subscription that it is used for.
    /// </summary>
    public class TokenCloudCredentials : TokenCredentials
    {
        public TokenCloudCredentials(string subscriptionId, string token)
            : base(token)
        {
            SubscriptionId = subscriptionId;
        }

        public string SubscriptionId { get; }
    }
}

namespace Microsoft.Azure.Management.Storage
{
    public class StorageManagementClient
    {
        public StorageManagementClient(TokenCloudCredentials credentials)
        {
            var inner = new InnerClient(GlobalCloud.CreateRestClient(credentials));
            inner.SubscriptionId = credentials.SubscriptionId;
            StorageAccounts = new StorageAccountsOperations(inner.StorageAccounts);
        }

        public StorageAccountsOperations StorageAccounts { get; }
    }

    public class StorageAccountsOperations
    {
        private readonly IStorageAccountsOperations _operations;

        internal StorageAccountsOperations(IStorageAccountsOperations operations)
        {
            _operations = operations;
        }

        public async Task<StorageAccountKeysResponse> RegenerateKeyAsync(string resourceGroupName, string accountName, string keyName)
        {
            return new StorageAccountKeysResponse(await _operations.RegenerateKeyWithHttpMessagesAsync(resourceGroupName, accountName, keyName));
        }

        public async Task<StorageAccountKeysResponse> ListKeysAsync(string resourceGroupName, string accountName)
        {
            return new StorageAccountKeysResponse(await _operations.ListKeysWithHttpMessagesAsync(resourceGroupName, accountName));
        }
    }
}

namespace Microsoft.Azure.Management.Storage.Models
{
    /// <summary>
    /// Only the status code and the two keys are kept; the real response also carries the request
    /// ID.
    /// </summary>
    public class StorageAccountKeysResponse
    {
        internal StorageAccountKeysResponse(AzureOperationResponse<StorageAccountListKeysResultInner> response)
        {
            StatusCode = response.Response.StatusCode;
            var keys = response.Body.Keys;
            StorageAccountKeys = new StorageAccountKeys
            {
                Key1 = keys.FirstOrDefault(k => k.KeyName == "key1")?.Value,
                Key2 = keys.FirstOrDefault(k => k.KeyName == "key2")?.Value
            };
        }

        public HttpStatusCode StatusCode { get; }

        public StorageAccountKeys StorageAccountKeys { get; }
    }

    public class StorageAccountKeys
    {
        public string Key1 { get; set; }

        public string Key2 { get; set; }
    }
}
