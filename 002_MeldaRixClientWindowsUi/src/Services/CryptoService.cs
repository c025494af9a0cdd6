/*
 * Exposes Windows DPAPI protection and a cryptographic random generator through ICryptoService.
 * Protect and Unprotect both use CurrentUser scope, so a blob protected under one Windows account
 * can be unprotected only under that same account, and the same entropy bytes must be passed to
 * both calls.
 */
using System.Security.Cryptography;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Diagnostics;
using MeldaRix.Client.Sync.Services;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class CryptoService : ICryptoService
    {
        private readonly ILogger logger;

        public CryptoService(ILogger logger)
        {
            this.logger = logger;
        }

        [Interceptor]
        public byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy)
        {
            return ProtectedData.Unprotect(encryptedData, optionalEntropy, DataProtectionScope.CurrentUser);
        }

        [Interceptor]
        public object Protect(byte[] userData, byte[] optionalEntropy)
        {
            return ProtectedData.Protect(userData, optionalEntropy, DataProtectionScope.CurrentUser);
        }

        [Interceptor]
        public void GetRandomBytes(byte[] data)
        {
            // Fills the caller's array in place; its length decides how many random bytes are
            // produced, and a new provider is created and disposed on each call.
            using (RNGCryptoServiceProvider provider = new RNGCryptoServiceProvider())
            {
                provider.GetBytes(data);
            }
        }
    }
}
