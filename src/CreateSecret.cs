/*
 * Writes one secret to a key vault when the New-SonomaSecrets cmdlet runs. It echoes its inputs as
 * output objects, builds a SecretsManagementClient from the tags, and blocks until
 * CreateSecretAsync finishes with the credential, vault and tenant parameters. The boolean result
 * picks a success or failure message, and a thrown exception becomes both a message and a
 * non-terminating error record.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;

namespace Avalanche.SecretsManager.Core
{
    [Cmdlet(VerbsCommon.New, "SonomaSecrets")]
    public class CreateSecret : Cmdlet
    {
        #region Parameters
        /// <summary>
        /// Every parameter is mandatory and marked ValidateNotNullOrEmpty, so PowerShell rejects a
        /// missing, null or empty value before BeginProcessing runs.
        /// </summary>
        [Parameter(Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public IDictionary<string, string> Tags { get; set; }

        [Parameter(Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string AuthenticationToken { get; set; }

        [Parameter(Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string KeyVaultAdApplicationId { get; set; }

        [Parameter(Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string Vault { get; set; }

        [Parameter(Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string Thumbprint { get; set; }

        [Parameter(Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string SecretName { get; set; }

        [Parameter(Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string Tenant { get; set; }
        #endregion


        /// <summary>
        /// The cmdlet binds no pipeline input, so all work is done here, once per invocation.
        /// </summary>
        protected override void BeginProcessing()
        {
            // Tags.Count is safe to read without a null check because parameter validation has
            // already run.
            this.WriteObject("In BeginProcessing Total Tags: " + Tags.Count);
            this.WriteObject("In BeginProcessing  SecretName: " + SecretName);

            this.WriteObject($"Write secret {SecretName} to KeyVault {Vault}");
            try
            {
                SecretsManagementClient secretsManagementClient = new SecretsManagementClient(Tags);
                // GetAwaiter().GetResult() blocks the pipeline thread and rethrows the task's own
                // exception rather than an AggregateException, so the catch below reports the real
                // message.
                bool success = secretsManagementClient.CreateSecretAsync(AuthenticationToken, Vault, KeyVaultAdApplicationId, Thumbprint, Tenant, SecretName)
                    .GetAwaiter()
                    .GetResult();

                if (success)
                {
                    this.WriteObject($"Secret {SecretName} written to KeyVault {Vault}");
                }
                else
                {
                    // A false result only writes this message; no error record is produced on this
                    // path.
                    this.WriteObject($"Failed to write secret {SecretName} to KeyVault {Vault}");
                }
            }
            catch (Exception e)
            {
                // Every failure is reported as output and as an error record, so callers can tell
                // failure from success by the error stream.
                this.WriteObject($"Failed to write secret {SecretName} to KeyVault {Vault}. Reason: {e.Message}");
                // WriteError is non-terminating, so the cmdlet still completes; the record uses
                // the secret name as its target object.
                this.WriteError(new ErrorRecord(e, "WriteSecretFailed", ErrorCategory.WriteError, SecretName));
            }

        }
    }
}
