/*
 * Runs the New-SonomaSecrets cmdlet in a PowerShell runspace with tag dictionaries that describe
 * each resource, then reads the written secret back from Key Vault to check its value. Tests build
 * tags with Tags, run the cmdlet through Run, and compare the result with connection strings
 * fetched by the resource manager that SecretsManagementClient creates from the same tags. The
 * thumbprint read from the environment is shared by the cmdlet runs and by ReadSecretAsync, so
 * both sign in with the same certificate. Success and failure are judged only by the cmdlet's last
 * output line and its error records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading.Tasks;
using Microsoft.Azure.KeyVault;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Xunit;

namespace Avalanche.SecretsManager.Core.Tests
{
    /// <summary>
    /// Runs New-SonomaSecrets in-process against the stand-in for Azure's servers: run under stubs/run.
    /// </summary>
    public class CreateSecretTests
    {
        private const string Vault = "testvault";
        private const string AuthToken = "arm-token";
        private const string ApplicationId = "test-app";
        /// <summary>
        /// Read once when the class loads; every successful run and every secret read use this
        /// value.
        /// </summary>
        private static readonly string Thumbprint = Environment.GetEnvironmentVariable("AZURE_STANDIN_THUMBPRINT");

        [Theory]
        [InlineData(ResourceType.storage, "teststore", "teststore;")]
        [InlineData(ResourceType.redis, "testcache", "testcache.redis.cache.windows.net:6380,password=")]
        [InlineData(ResourceType.eventHubs, "testnamespace/testhub", "Endpoint=sb://testnamespace.servicebus.windows.net/;SharedAccessKeyName=testrule;SharedAccessKey=")]
        [InlineData(ResourceType.notificationHubs, "testhubs", "Endpoint=sb://testhubs.servicebus.windows.net/;SharedAccessKeyName=testrule;SharedAccessKey=")]
        [InlineData(ResourceType.documentDb, "testcosmos", "AccountEndpoint=https://testcosmos.documents.azure.com:443/;AccountKey=")]
        [InlineData(ResourceType.serviceBus, "testbus", "Endpoint=sb://testbus.servicebus.windows.net/;SharedAccessKeyName=testrule;SharedAccessKey=")]
        public async Task WritesTheRotatedConnectionString(string resourceType, string resourceName, string expectedStart)
        {
            var tags = Tags(resourceType, resourceName, "Primary");
            // Event hub names contain a slash, so "testnamespace/testhub" becomes the secret name
            // "testnamespace-testhub".
            var secretName = resourceName.Replace('/', '-');
            var manager = new SecretsManagementClient(tags).CreateResourceManager();
            // The value from before the run proves a rotation: the secret must differ from it yet
            // equal a fresh read taken after the run.
            var before = await manager.GetFormattedConnectionStringAsync(AccessKeyType.Primary, AuthToken);

            Assert.Equal($"Secret {secretName} written to KeyVault {Vault}", Run(tags, secretName));

            var secret = await ReadSecretAsync(secretName);
            Assert.StartsWith(expectedStart, secret);
            Assert.NotEqual(before, secret);
            Assert.Equal(await manager.GetFormattedConnectionStringAsync(AccessKeyType.Primary, AuthToken), secret);
        }

        [Fact]
        public async Task WritesAFreshEncryptionKey()
        {
            // Only the resource type tag is set, because this case reads no other tag.
            var tags = new Dictionary<string, string> { [TagKeys.resourceType] = ResourceType.encryptionKey };

            Assert.Equal($"Secret encryption-key written to KeyVault {Vault}", Run(tags, "encryption-key"));

            // A 32-byte decoded value is a 256-bit key.
            Assert.Equal(32, Convert.FromBase64String(await ReadSecretAsync("encryption-key")).Length);
        }

        [Theory]
        [InlineData("Primary", AccessKeyType.Primary, AccessKeyType.Secondary)]
        [InlineData("Secondary", AccessKeyType.Secondary, AccessKeyType.Primary)]
        public async Task SecondaryKeyTagPicksTheKeyThatIsRotated(string secondaryKey, AccessKeyType rotated, AccessKeyType kept)
        {
            // For example, "Secondary" gives the resource and secret name "storesecondary".
            var name = "store" + secondaryKey.ToLowerInvariant();
            var tags = Tags(ResourceType.storage, name, secondaryKey);
            var manager = new SecretsManagementClient(tags).CreateResourceManager();
            // Both keys are read before the run so the test can show that one key changes and the
            // other does not.
            var rotatedBefore = await manager.GetFormattedConnectionStringAsync(rotated, AuthToken);
            var keptBefore = await manager.GetFormattedConnectionStringAsync(kept, AuthToken);

            Assert.Equal($"Secret {name} written to KeyVault {Vault}", Run(tags, name));

            var secret = await ReadSecretAsync(name);
            Assert.NotEqual(rotatedBefore, secret);
            Assert.Equal(await manager.GetFormattedConnectionStringAsync(rotated, AuthToken), secret);
            // The key that was not chosen must keep its connection string.
            Assert.Equal(keptBefore, await manager.GetFormattedConnectionStringAsync(kept, AuthToken));
        }

        [Fact]
        public async Task RedisSslFalseGivesTheNonSslPort()
        {
            var tags = Tags(ResourceType.redis, "plaincache", "Primary");
            // The ssl tag switches the Redis string to the plain port, 6379 instead of the 6380
            // seen in the theory above.
            tags["ssl"] = "False";

            Assert.Equal($"Secret plaincache written to KeyVault {Vault}", Run(tags, "plaincache"));

            var secret = await ReadSecretAsync("plaincache");
            Assert.StartsWith("plaincache.redis.cache.windows.net:6379,password=", secret);
            Assert.EndsWith(",ssl=False,abortConnect=False", secret);
        }

        [Theory]
        [InlineData(ResourceType.storage, TagKeys.resourceGroup, null, "'resourceGroup'")]
        [InlineData("microsoft.web/sites", null, null, "microsoft.web/sites")]
        [InlineData(ResourceType.storage, null, "0123456789ABCDEF0123456789ABCDEF01234567", "0123456789ABCDEF0123456789ABCDEF01234567")]
        public void FailuresEndInTheReasonLine(string resourceType, string missingTag, string thumbprint, string reason)
        {
            var tags = Tags(resourceType, "failingstore", "Primary");
            if (missingTag != null)
            {
                tags.Remove(missingTag);
            }

            // A null thumbprint in the data falls back to the environment thumbprint.
            var output = Run(tags, "failing", thumbprint ?? Thumbprint, out var errors);

            Assert.StartsWith($"Failed to write secret failing to KeyVault {Vault}. Reason: ", output);
            Assert.Contains(reason, output);
            // Exactly one error record is expected, and its exception message must carry the same
            // reason.
            Assert.Contains(reason, Assert.Single(errors).Exception.Message);
        }

        /// <summary>
        /// Every test resource shares the same subscription, group and rule, so only type, name and
        /// key choice vary.
        /// </summary>
        private static Dictionary<string, string> Tags(string resourceType, string resourceName, string secondaryKey)
        {
            return new Dictionary<string, string>
            {
                [TagKeys.resourceType] = resourceType,
                [TagKeys.subscriptionId] = "00000000-0000-0000-0000-000000000000",
                [TagKeys.resourceGroup] = "test-group",
                [TagKeys.resourceName] = resourceName,
                [TagKeys.authorizationRule] = "testrule",
                [TagKeys.secondaryKey] = secondaryKey
            };
        }

        private static string Run(IDictionary<string, string> tags, string secretName)
        {
            // The success path treats any error record as a test failure.
            var output = Run(tags, secretName, Thumbprint, out var errors);
            Assert.Empty(errors);
            return output;
        }

        /// <summary>
        /// Runs the cmdlet in a runspace, as a script does, and returns its last output line and its error records.
        /// </summary>
        private static string Run(IDictionary<string, string> tags, string secretName, string thumbprint, out List<ErrorRecord> errors)
        {
            // The session state starts empty, so the cmdlet is registered directly from its
            // CreateSecret type instead of being imported from a module.
            using (var powerShell = PowerShell.Create(InitialSessionState.Create()))
            {
                var output = powerShell.AddCommand(new CmdletInfo("New-SonomaSecrets", typeof(CreateSecret)))
                    .AddParameter("Tags", tags)
                    .AddParameter("AuthenticationToken", AuthToken)
                    .AddParameter("KeyVaultAdApplicationId", ApplicationId)
                    .AddParameter("Vault", Vault)
                    .AddParameter("Thumbprint", thumbprint)
                    .AddParameter("SecretName", secretName)
                    .AddParameter("Tenant", "test-tenant")
                    .Invoke<string>();
                // Errors that do not stop the pipeline land in this stream rather than being
                // thrown, so they are collected after Invoke.
                errors = powerShell.Streams.Error.ToList();
                // Only the final line is returned; Last throws if the cmdlet wrote no output.
                return output.Last();
            }
        }

        private static async Task<string> ReadSecretAsync(string secretName)
        {
            var certificate = SecretsManagementClient.FindCertificate(Thumbprint);
            // The callback gets a token by proving it holds the certificate, using the same
            // application ID as the cmdlet.
            var client = new KeyVaultClient(async (authority, resource, scope) =>
            {
                var result = await new AuthenticationContext(authority).AcquireTokenAsync(resource, new ClientAssertionCertificate(ApplicationId, certificate));
                return result.AccessToken;
            });
            var secret = await client.GetSecretAsync($"https://{Vault}.vault.azure.net/", secretName);
            return secret.Value;
        }
    }
}
