// Stand-in for Rendazo's encryption helpers: a symmetric byte transform, AES text encryption and a hash.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Rendazo.Utils.Classes.Encryption
{
    /// <summary>XOR with a fixed key: applying it twice gives the original bytes.</summary>
    public static class SimpleEncryption
    {
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("Rendazo.Kontoticker.SimpleEncryption");

        public static byte[] ExecuteArray(byte[] data) => data.Select((b, i) => (byte)(b ^ Key[i % Key.Length])).ToArray();
    }

    public class HashAndSalt
    {
        public string GetHashAsString(string data)
        {
            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes("Rendazo:" + data)));
            }
        }
    }
}

namespace Rendazo.MeinGeld.Services
{
    /// <summary>AES encryption of texts; the key is derived from the given key text or a built-in one.</summary>
    public class Encryption
    {
        private static Aes CreateAes(string key)
        {
            var aes = Aes.Create();
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? "Rendazo.MeinGeld.Encryption"));
                aes.Key = hash;
                aes.IV = hash.Take(16).ToArray();
            }
            return aes;
        }

        public string EncryptData(string data, string key)
        {
            if (string.IsNullOrEmpty(data))
            {
                return string.Empty;
            }
            using (var aes = CreateAes(key))
            using (var encryptor = aes.CreateEncryptor())
            {
                var bytes = Encoding.UTF8.GetBytes(data);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        public string DecryptData(string data, string key)
        {
            if (string.IsNullOrEmpty(data))
            {
                return string.Empty;
            }
            using (var aes = CreateAes(key))
            using (var decryptor = aes.CreateDecryptor())
            {
                var bytes = Convert.FromBase64String(data);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        public string EncryptPin(string pin) => EncryptData(pin, "PIN");
    }
}

namespace Rendazo.Utils.Classes.Registry
{
    /// <summary>Values under HKEY_CURRENT_USER.</summary>
    public class Registry
    {
        public bool CheckIfValueExist(string subKey, string valueName, string product)
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey))
            {
                return key?.GetValue(valueName) != null;
            }
        }

        public void RegisterSubKeyForProduct(string product, string valueName, string path, string subKey, string arguments)
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subKey))
            {
                key.SetValue(valueName, "\"" + path + "\" " + arguments);
            }
        }

        public void RegisterDeleteSubKey(string subKey, string valueName, string product)
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey, true))
            {
                key?.DeleteValue(valueName, false);
            }
        }
    }
}
