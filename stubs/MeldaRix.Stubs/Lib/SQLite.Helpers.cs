// Stand-in for the product's SQLite helpers (MeldaRix.Client.SQLite.Helpers), which are not in this repo.
using System;
using System.Security.Cryptography;
using System.Text;

namespace MeldaRix.Client.SQLite.Helpers
{
    /// <summary>
    /// Checks that stored values still match the hash kept beside them.
    /// </summary>
    public interface IHashHelper
    {
        bool VerifyHash(string hash, params string[] values);
    }

    /// <summary>
    /// SHA-256 over the values joined with '|', as Base64.
    /// </summary>
    public class HashHelper : IHashHelper
    {
        public bool VerifyHash(string hash, params string[] values)
        {
            if (string.IsNullOrEmpty(hash))
            {
                return false;
            }

            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|", values ?? new string[0])));
                return string.Equals(hash, Convert.ToBase64String(bytes), StringComparison.Ordinal);
            }
        }
    }
}
