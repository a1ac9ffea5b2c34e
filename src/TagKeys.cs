/*
 * Names of the tag dictionary entries the resource managers read. The secondaryKey entry decides
 * which key is rotated, with "Primary" choosing the primary key.
 */
namespace Avalanche.SecretsManager.Core
{
    public class TagKeys
    {
        public const string subscriptionId = "subscriptionId";
        public const string resourceGroup = "resourceGroup";
        public const string resourceName = "resourceName";
        public const string resourceType = "resourceType";
        public const string currentKey = "currentKey";
        public const string secondaryKey = "secondaryKey";
        public const string namespaceKey = "namespace";
        public const string authorizationRule = "authorizationRule";
    }
}
