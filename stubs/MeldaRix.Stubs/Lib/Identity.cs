// Stand-in for the product's identity library (MeldaRix.Client.Identity), which is not in this repo.
using System;
using System.Text;
using Newtonsoft.Json;

namespace MeldaRix.Client.Identity
{
    /// <summary>
    /// Saves values in the client's settings in protected (encrypted) form and reads them back.
    /// </summary>
    public interface IEncryptionProvider
    {
        void ProtectSettings<T>(string key, T value);

        /// <summary>
        /// The value saved under the key; the type's default when nothing is saved or it can no
        /// longer be read.
        /// </summary>
        T UnprotectSettings<T>(string key);
    }

    /// <summary>
    /// Protects values with the crypto service (bound to the current Windows user) and keeps them,
    /// Base64-encoded, in the settings store.
    /// </summary>
    public class EncryptionProvider : IEncryptionProvider
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MeldaRix.Client.Identity.Settings");

        private readonly MeldaRix.Client.Services.ISettingsProvider settings;
        private readonly MeldaRix.Client.Sync.Services.ICryptoService crypto;

        public EncryptionProvider(MeldaRix.Client.Services.ISettingsProvider settings, MeldaRix.Client.Sync.Services.ICryptoService crypto)
        {
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
            this.crypto = crypto ?? throw new ArgumentNullException(nameof(crypto));
        }

        public void ProtectSettings<T>(string key, T value)
        {
            var plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
            var protectedBytes = (byte[])crypto.Protect(plain, Entropy);
            settings[key] = Convert.ToBase64String(protectedBytes);
            settings.Save();
        }

        public T UnprotectSettings<T>(string key)
        {
            if (!settings.TryGetValue<string>(key, out var stored) || string.IsNullOrEmpty(stored))
            {
                return default;
            }

            try
            {
                var plain = crypto.Unprotect(Convert.FromBase64String(stored), Entropy);
                return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(plain));
            }
            catch (FormatException)
            {
                return default;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return default;
            }
        }
    }
}
