/*
 * Static helpers with no shared state. GetVideoDuration checks its path argument before doing
 * anything else. GetB64HashString turns a string into a repeatable Base64 digest using PBKDF2 with
 * a fixed salt.
 */
using System.Web;
using Newtonsoft.Json;
using System.Text.Json;
using System.Text;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Http.Extensions;
using HtmlAgilityPack;
using recapweb.Models;
using recapweb.Interfaces;
using recapweb.Models.DataBase;


namespace recapweb.Common
{
    public static class Utilities
    {
 
        public static void ResizeImage(string inputPath, string outputPath)
        {
        }

        public static void ResizeImageOld(string inputPath, string outputPath)
        {
        }

        public static TimeSpan GetVideoDuration(string fullVideoPath)
        {
            // Null, empty and whitespace-only paths are all rejected here, before the file system
            // is touched.
            if (string.IsNullOrWhiteSpace(fullVideoPath))
            {
                throw new ArgumentNullException(nameof(fullVideoPath));
            }

            if (!File.Exists(fullVideoPath))
            {
                throw new FileNotFoundException($"Nessun video trovato nel path: {fullVideoPath}");
            }

            return new TimeSpan();
        }

        public static string GetB64HashString(string str)
        {
            var b64HashString = "";
            try
            {
                // The salt is fixed, so equal inputs always give equal hashes, and stored results
                // can be compared directly.
                string salt = "<HASH_SALT>";
                byte[] bytes = Encoding.UTF8.GetBytes(salt);
                // HMAC-SHA1 with 10000 iterations gives 32 output bytes, which Base64 encodes as
                // 44 characters.
                var hash = KeyDerivation.Pbkdf2(str, bytes,
                        KeyDerivationPrf.HMACSHA1, 10000, 32);
                b64HashString = Convert.ToBase64String(hash);
            }
            catch (Exception)
            {
                // Any exception is swallowed, so callers must treat an empty result as failure.
                b64HashString = "";
            }
            return b64HashString;
        }





    }
}
