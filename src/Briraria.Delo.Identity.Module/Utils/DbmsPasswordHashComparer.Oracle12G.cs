#region

using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

#endregion

namespace Briraria.Delo.Identity.Module.Utils
{
    public static partial class DbmsPasswordHashComparer
    {
        /// <summary>
        /// Expects a verifier of 80 bytes: a 64-byte SHA-512 hash followed by a 16-byte salt. An
        /// array shorter than 64 bytes throws on the slicing below.
        /// </summary>
        private static bool CompareOracle12G(byte[] hashBytes, string password)
        {
            // Преобразовать пароль в байты UTF-8
            var passwordBytes = Encoding.UTF8.GetBytes(password);
            // Соль Oracle-а - последние 16 байт верификатора
            var saltOracleBytes = hashBytes[^16..];

            // Ключ PBKDF2-HMAC-SHA512: соль и AUTH_PBKDF2_SPEEDY_KEY, 4096 итераций, 64 байта
            var speedyKeySaltBytes = ConcatByteArrays(saltOracleBytes, Encoding.ASCII.GetBytes("AUTH_PBKDF2_SPEEDY_KEY"));
            var keyBytes = Rfc2898DeriveBytes.Pbkdf2(passwordBytes, speedyKeySaltBytes, 4096, HashAlgorithmName.SHA512, 64);
            // Хэшировать ключ и соль
            var computedHashBytes = SHA512.HashData(ConcatByteArrays(keyBytes, saltOracleBytes));
            // Неверно
            if (!computedHashBytes.SequenceEqual(hashBytes[..64]))
                return false;

            // Верно
            return true;
        }
    }
}
