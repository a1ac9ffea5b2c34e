// Stands in for Microsoft.Azure.Management.ServiceBus, which the registry does not serve: only the members that
// ServiceBusManager calls, handing on to the served inner client of Microsoft.Azure.Management.ServiceBus.Fluent.
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Management.ServiceBus.Fluent;
using Microsoft.Azure.Management.ServiceBus.Fluent.Models;
using Microsoft.Azure.Management.ServiceBus.Models;
using Microsoft.Rest;
using InnerClient = Microsoft.Azure.Management.ServiceBus.Fluent.ServiceBusManagementClient;

namespace Microsoft.Azure.Management.ServiceBus
{
    public class ServiceBusManagementClient
    {
        private readonly InnerClient _inner;

        public ServiceBusManagementClient(ServiceClientCredentials credentials)
        {
            _inner = new InnerClient(GlobalCloud.CreateRestClient(credentials));
            Namespaces = new NamespacesOperations(_inner.Namespaces);
        }

        public string SubscriptionId
        {
            get { return _inner.SubscriptionId; }
            set { _inner.SubscriptionId = value; }
        }

        public NamespacesOperations Namespaces { get; }
    }

    public class NamespacesOperations
    {
        private readonly INamespacesOperations _operations;

        internal NamespacesOperations(INamespacesOperations operations)
        {
            _operations = operations;
        }

        public Task<ResourceListKeysInner> ListKeysAsync(string resourceGroupName, string namespaceName, string authorizationRuleName, CancellationToken cancellationToken)
        {
            return _operations.ListKeysAsync(resourceGroupName, namespaceName, authorizationRuleName, cancellationToken);
        }

        public Task<ResourceListKeysInner> RegenerateKeysAsync(string resourceGroupName, string namespaceName, string authorizationRuleName, RegenerateAccessKeyParameters parameters, CancellationToken cancellationToken)
        {
            var policyKey = parameters.KeyType == KeyType.PrimaryKey ? Policykey.PrimaryKey : Policykey.SecondaryKey;
            return _operations.RegenerateKeysAsync(resourceGroupName, namespaceName, authorizationRuleName, policyKey, cancellationToken);
        }
    }
}

namespace Microsoft.Azure.Management.ServiceBus.Models
{
    public enum KeyType
    {
        PrimaryKey,
        SecondaryKey
    }

    /// <summary>
    /// Only this constructor and a read-only KeyType exist here; the real model also has a
    /// parameterless constructor and settable properties.
    /// </summary>
    public class RegenerateAccessKeyParameters
    {
        public RegenerateAccessKeyParameters(KeyType keyType)
        {
            KeyType = keyType;
        }

        public KeyType KeyType { get; }
    }
}
