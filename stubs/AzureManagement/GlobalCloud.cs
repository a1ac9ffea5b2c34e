// Part of the stand-ins for the management client packages that the registry does not serve: the RestClient that
// the served inner clients of the Redis, ServiceBus and Storage stand-ins run on.
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Authentication;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Rest;

namespace Microsoft.Azure.Management
{
    internal static class GlobalCloud
    {
        /// <summary>
        /// A RestClient for the global cloud that signs its requests with the given credentials.
        /// </summary>
        internal static RestClient CreateRestClient(ServiceClientCredentials credentials)
        {
            var azureCredentials = new AzureCredentials(credentials, credentials, null, AzureEnvironment.AzureGlobalCloud);
            return RestClient.Configure().WithEnvironment(AzureEnvironment.AzureGlobalCloud).WithCredentials(azureCredentials).Build();
        }
    }
}
