/*
 * Logging event ids 0, 1 and 2 for the three failure kinds: updating a secret, regenerating a key
 * and creating a secret.
 */
using Microsoft.Extensions.Logging;

namespace Avalanche.SecretsManager.Core
{
    public class Events
    {
        public static EventId UpdateSecretFailed = new EventId(0, "update-secret-failed");
        public static EventId RegenerateKeyFailed = new EventId(1, "regenerate-key-failed");
        public static EventId CreateSecretFailed = new EventId(2, "create-secret-failed");
    }
}
