/*
 * Constant names for the kinds of resource the managers handle. They are lowercase Azure
 * resource-provider type paths, plus one plain value for a generated encryption key.
 */
namespace Avalanche.SecretsManager.Core
{
    public class ResourceType
    {
        public const string storage = "microsoft.storage/storageaccounts";
        public const string redis = "microsoft.cache/redis";
        public const string eventHubs = "microsoft.eventhub/namespaces/eventhubs";
        public const string notificationHubs = "microsoft.notificationhubs/namespaces";
        public const string documentDb = "microsoft.documentdb/databaseaccounts";
        public const string serviceBus = "microsoft.servicebus/namespaces";
        public const string encryptionKey = "encryptionkey";
    }
}
