// Stands in for Microsoft.Azure.Management.NotificationHubs, which the registry does not serve and no served package
// covers: only the members that NotificationHubManager calls, as its own calls to Resource Manager's
// Microsoft.NotificationHubs namespace authorization rule operations, signed with the given credentials.
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Management.NotificationHubs.Models;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Rest;
using Microsoft.Rest.Serialization;
using Newtonsoft.Json;

namespace Microsoft.Azure.Management.NotificationHubs
{
    public class NotificationHubsManagementClient
    {
        public NotificationHubsManagementClient(ServiceClientCredentials credentials)
        {
            Credentials = credentials;
            Namespaces = new NamespacesOperations(this);
        }

        public string SubscriptionId { get; set; }

        public ServiceClientCredentials Credentials { get; }

        public NamespacesOperations Namespaces { get; }
    }

    public class NamespacesOperations
    {
        private static readonly HttpClient HttpClient = new HttpClient();
        private readonly NotificationHubsManagementClient _client;

        internal NamespacesOperations(NotificationHubsManagementClient client)
        {
            _client = client;
        }

        public Task<ResourceListKeys> ListKeysAsync(string resourceGroupName, string namespaceName, string authorizationRuleName, CancellationToken cancellationToken)
        {
            return PostAsync(resourceGroupName, namespaceName, authorizationRuleName, "listKeys", null, cancellationToken);
        }

        public Task<ResourceListKeys> RegenerateKeysAsync(string resourceGroupName, string namespaceName, string authorizationRuleName, PolicykeyResource parameters, CancellationToken cancellationToken)
        {
            return PostAsync(resourceGroupName, namespaceName, authorizationRuleName, "regenerateKeys", parameters, cancellationToken);
        }

        private async Task<ResourceListKeys> PostAsync(string resourceGroupName, string namespaceName, string authorizationRuleName, string operation, object body, CancellationToken cancellationToken)
        {
            // A null subscription ID or name throws ArgumentNullException from
            // Uri.EscapeDataString here, where the real client checks these first and throws
            // ValidationException.
            var path = string.Join("/", "subscriptions", Uri.EscapeDataString(_client.SubscriptionId), "resourceGroups", Uri.EscapeDataString(resourceGroupName),
                "providers/Microsoft.NotificationHubs/namespaces", Uri.EscapeDataString(namespaceName), "AuthorizationRules", Uri.EscapeDataString(authorizationRuleName), operation);
            var request = new HttpRequestMessage(HttpMethod.Post, AzureEnvironment.AzureGlobalCloud.ResourceManagerEndpoint + path + "?api-version=2017-04-01")
            {
                Content = new StringContent(body == null ? "" : SafeJsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };
            await _client.Credentials.ProcessHttpRequestAsync(request, cancellationToken);
            // The request is sent once; the real client retries transient failures through its
            // retry handler.
            var response = await HttpClient.SendAsync(request, cancellationToken);
            var content = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpOperationException($"Operation returned an invalid status code '{response.StatusCode}': {content}");
            }
            return SafeJsonConvert.DeserializeObject<ResourceListKeys>(content);
        }
    }
}

namespace Microsoft.Azure.Management.NotificationHubs.Models
{
    public class PolicykeyResource
    {
        public PolicykeyResource(string policyKey)
        {
            PolicyKey = policyKey;
        }

        [JsonProperty("policyKey")]
        public string PolicyKey { get; }
    }

    /// <summary>
    /// Only the two connection strings are mapped; the real model also has PrimaryKey, SecondaryKey
    /// and KeyName.
    /// </summary>
    public class ResourceListKeys
    {
        [JsonProperty("primaryConnectionString")]
        public string PrimaryConnectionString { get; set; }

        [JsonProperty("secondaryConnectionString")]
        public string SecondaryConnectionString { get; set; }
    }
}
