// Stands in for Microsoft.Azure.Management.Redis, which the registry does not serve: only the members that
// RedisManager calls, handing on to the served inner client of Microsoft.Azure.Management.Redis.Fluent.
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Management.Redis.Fluent;
using Microsoft.Azure.Management.Redis.Fluent.Models;
using Microsoft.Rest;
using InnerClient = Microsoft.Azure.Management.Redis.Fluent.RedisManagementClient;

namespace Microsoft.Azure.Management.Redis
{
    public interface IRedisManagementClient
    {
        RedisOperations Redis { get; }
    }

    public class RedisManagementClient : IRedisManagementClient
    {
        private readonly InnerClient _inner;

        public RedisManagementClient(ServiceClientCredentials credentials)
        {
            _inner = new InnerClient(GlobalCloud.CreateRestClient(credentials));
            Redis = new RedisOperations(_inner.Redis);
        }

        public string SubscriptionId
        {
            get { return _inner.SubscriptionId; }
            set { _inner.SubscriptionId = value; }
        }

        public RedisOperations Redis { get; }
    }

    public class RedisOperations
    {
        private readonly IRedisOperations _operations;

        internal RedisOperations(IRedisOperations operations)
        {
            _operations = operations;
        }

        public Task<RedisAccessKeysInner> RegenerateKeyAsync(string resourceGroupName, string name, Models.RedisRegenerateKeyParameters parameters, CancellationToken cancellationToken)
        {
            var keyType = parameters.KeyType == Models.RedisKeyType.Primary ? Fluent.Models.RedisKeyType.Primary : Fluent.Models.RedisKeyType.Secondary;
            return _operations.RegenerateKeyAsync(resourceGroupName, name, keyType, cancellationToken);
        }

        public Task<RedisAccessKeysInner> ListKeysAsync(string resourceGroupName, string name, CancellationToken cancellationToken)
        {
            return _operations.ListKeysAsync(resourceGroupName, name, cancellationToken);
        }

        public Task<RedisResourceInner> GetAsync(string resourceGroupName, string name, CancellationToken cancellationToken)
        {
            return _operations.GetAsync(resourceGroupName, name, cancellationToken);
        }
    }
}

namespace Microsoft.Azure.Management.Redis.Models
{
    public enum RedisKeyType
    {
        Primary,
        Secondary
    }

    /// <summary>
    /// Only this constructor and a read-only KeyType exist here; the real model also has a
    /// parameterless constructor and a settable KeyType.
    /// </summary>
    public class RedisRegenerateKeyParameters
    {
        public RedisRegenerateKeyParameters(RedisKeyType keyType)
        {
            KeyType = keyType;
        }

        public RedisKeyType KeyType { get; }
    }
}
