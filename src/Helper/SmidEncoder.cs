using System.Security.Cryptography;
using System.Text;

namespace recapweb.Helper
{
    /// <summary>
    /// Builds and reads the smid cookie: "host=&lt;host&gt;;ts=&lt;utc ticks&gt;;user=&lt;account&gt;" encrypted
    /// with AES-256-CBC under a key derived (SHA-256) from Key, a random IV in front, base64 encoded.
    /// user= comes last because readers take everything after it as the account.
    /// </summary>
    public static class SmidEncoder
    {
        /// <summary>
        /// Set at start from ConfigurationSettings.SmidKey.
        /// </summary>
        public static string Key { get; set; }

        public static string GenerateCookie(string account, string hostname)
        {
            string plain = $"host={hostname};ts={DateTime.UtcNow.Ticks};user={account}";

            using (Aes aes = CreateAes())
            {
                aes.GenerateIV();
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), aes.IV);
                return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
            }
        }

        public static string Decrypt(string cookie)
        {
            byte[] data = Convert.FromBase64String(cookie);

            using (Aes aes = CreateAes())
            {
                byte[] iv = data.Take(16).ToArray();
                byte[] plain = aes.DecryptCbc(data.Skip(16).ToArray(), iv);
                return Encoding.UTF8.GetString(plain);
            }
        }

        private static Aes CreateAes()
        {
            Aes aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(Key));
            return aes;
        }
    }
}
