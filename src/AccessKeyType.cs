/*
 * Names one of two keys, primary or secondary, for GetFormattedConnectionStringAsync.
 */
namespace Avalanche.SecretsManager.Core
{
    public enum AccessKeyType
    {
        Primary,
        Secondary
    }
}
