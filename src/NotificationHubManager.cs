/*
 * Reads and rotates the keys of a notification hubs namespace authorization rule. Each
 * string-token method builds a NotificationHubsManagementClient and delegates to an overload that
 * takes the client. Here resourceName is the namespace name itself and is not split. The
 * constructor's cancellation token is passed to every call.
 */
using System;
using System.Collections.Generic;
using Microsoft.Rest;
using System.Threading;
using System.Threading.Tasks;
using Avalanche.Common;
using Microsoft.Azure.Management.NotificationHubs;
using Microsoft.Azure.Management.NotificationHubs.Models;

namespace Avalanche.SecretsManager.Core
{
    internal class NotificationHubManager : IResourceManager
    {
        IDictionary<string, string> _tags;
        CancellationToken _cancellationToken;

        public NotificationHubManager(IDictionary<string, string> tags, CancellationToken cancellationToken)
        {
            Requires.NotNull(nameof(tags), tags);
            Requires.NotNull(nameof(cancellationToken), cancellationToken);
            _tags = tags;
            _cancellationToken = cancellationToken;
        }

        public async Task<string> GetFormattedConnectionStringAsync(AccessKeyType keyType, string authToken)
        {
            var notificationHubsManagementClient = InitializeClient(authToken);
            var response = await GetFormattedConnectionStringAsync(keyType, notificationHubsManagementClient);
            return response;
        }

        public async Task<string> GetFormattedConnectionStringAsync(AccessKeyType keyType, NotificationHubsManagementClient notificationHubsManagementClient)
        {
            // Keys are read at namespace level for the rule named by the authorizationRule tag; a
            // non-Primary keyType returns the secondary string.
            var rules = await notificationHubsManagementClient.Namespaces.ListKeysAsync(_tags[TagKeys.resourceGroup], _tags[TagKeys.resourceName], _tags[TagKeys.authorizationRule], _cancellationToken);

            if (keyType == AccessKeyType.Primary)
            {
                return rules.PrimaryConnectionString;
            }
            else
            {
                return rules.SecondaryConnectionString;
            }
        }

        public async Task<string> RegenerateConnectionStringAsync(string authToken)
        {
            var notificationHubsManagementClient = InitializeClient(authToken);
            var response = await RegenerateConnectionStringAsync(notificationHubsManagementClient);
            return response;
        }

        public async Task<string> RegenerateConnectionStringAsync(NotificationHubsManagementClient notificationHubsManagementClient)
        {
            // This API names the key to rotate by a string, "PrimaryKey" or "SecondaryKey", chosen
            // by the same secondaryKey tag test used by the other managers.
            var resource = new PolicykeyResource("Primary".EqualsIgnoreCase(_tags[TagKeys.secondaryKey]) ? "PrimaryKey" : "SecondaryKey");
            var rules = await notificationHubsManagementClient.Namespaces.RegenerateKeysAsync(_tags[TagKeys.resourceGroup], _tags[TagKeys.resourceName],
                _tags[TagKeys.authorizationRule], resource, _cancellationToken);
            // The connection string returned matches the key that was just regenerated.
            return "Primary".EqualsIgnoreCase(_tags[TagKeys.secondaryKey]) ? rules.PrimaryConnectionString : rules.SecondaryConnectionString;
        }

        private NotificationHubsManagementClient InitializeClient(string authToken)
        {
            var tokenCredentials = new TokenCredentials(authToken);
            var client = new NotificationHubsManagementClient(tokenCredentials);
            // SubscriptionId is taken from the tags and must be set before any operation is
            // called.
            client.SubscriptionId = _tags[TagKeys.subscriptionId];
            return client;
        }

    }
}
