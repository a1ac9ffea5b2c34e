# Rotates the primary key of a storage account and writes `account;key` to the vault myvault as storage-key.
# Run it under stubs/run, which points the Azure clients at the stand-in and sets AZURE_STANDIN_THUMBPRINT to the
# application certificate that the stand-in placed in the CurrentUser My store. -ResourceType names another type.
param([string]$ResourceType = 'microsoft.storage/storageaccounts')
Import-Module "$PSScriptRoot/src/bin/Debug/netstandard2.0/Avalanche.SecretsManager.Core.dll"
$tags = New-Object 'System.Collections.Generic.Dictionary[string,string]'   # a hashtable does not bind
$tags['resourceType'] = $ResourceType
$tags['subscriptionId'] = '00000000-0000-0000-0000-000000000000'
$tags['resourceGroup'] = 'example-group'
$tags['resourceName'] = 'examplestore'
$tags['secondaryKey'] = 'Primary'
New-SonomaSecrets -Tags $tags -AuthenticationToken 'arm-token' -KeyVaultAdApplicationId 'example-app' -Vault myvault `
    -Thumbprint $env:AZURE_STANDIN_THUMBPRINT -SecretName storage-key -Tenant example-tenant
