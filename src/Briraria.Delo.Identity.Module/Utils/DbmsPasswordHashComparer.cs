/*
 * Checks a plain password against a password hash exported from SQL Server or Oracle. Each public
 * method validates its inputs and reads a version prefix to choose the scheme. It then hex-decodes
 * the rest, and a private comparer splits those bytes into salt and digest, hashes the password
 * with the salt appended, and compares the result with the stored digest. Blank inputs and unknown
 * prefixes throw ArgumentException instead of returning false.
 */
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
        public static bool CompareSqlServer(string hash, string password)
        {
            if (string.IsNullOrWhiteSpace(hash))
                throw new ArgumentException($"'{nameof(hash)}' cannot be null or whitespace.", nameof(hash));
            // Hashes shorter than 12 characters are rejected, so the four-character prefix slice
            // below cannot run past the end.
            if (hash.Length < 12)
                throw new ArgumentException($"'{nameof(hash)}' must have length more than 12 charecters.", nameof(hash));
            if (string.IsNullOrWhiteSpace(password))
                throw new ArgumentException($"'{nameof(password)}' cannot be null or whitespace.", nameof(password));

            // Example: "0200" followed by 136 hex digits decodes to 68 bytes, made up of 4 bytes
            // of salt and a 64-byte SHA-512 digest. "0100" with 48 hex digits gives 4 bytes of
            // salt and a 20-byte SHA-1 digest.
            switch (hash[..4])
            {
                case "0200":
                    hash = hash.Remove(0, 4);
                    return CompareSqlServer(HexStringToByteArray(hash), password, "SHA512");
                case "0100":
                    hash = hash.Remove(0, 4);
                    return CompareSqlServer(HexStringToByteArray(hash), password, "SHA1");
                default:
                    throw new ArgumentException($"'{nameof(hash)}' must have hash version prefix 0200 or 0100.",
                        nameof(hash));
            }
        }

        public static bool CompareOracle(string hash, string password)
        {
            if (string.IsNullOrWhiteSpace(hash))
                throw new ArgumentException($"'{nameof(hash)}' cannot be null or whitespace.", nameof(hash));
            if (string.IsNullOrWhiteSpace(password))
                throw new ArgumentException($"'{nameof(password)}' cannot be null or whitespace.", nameof(password));

            // Отрезаем версию хэша Oracle - всё что после первого попавшегося ';'
            var index = hash.IndexOf(';');
            // For "S:aa;T:bb" only "S:aa" remains, so the first entry decides the check; a hash
            // with no ';' is used whole.
            if (index >= 0)
                hash = hash.Substring(0, index);

            switch (hash[..2])
            {
                case "S:":
                    hash = hash.Remove(0, 2);
                    return CompareOracle11G(HexStringToByteArray(hash), password);
                case "T:":
                    hash = hash.Remove(0, 2);
                    return CompareOracle12G(HexStringToByteArray(hash), password);
                default:
                    throw new ArgumentException($"'{nameof(hash)}' must have hash version prefix S: or T:.",
                        nameof(hash));
            }
        }

        /// <summary>
        /// The password is encoded as UTF-16 little-endian and the first four decoded bytes are
        /// appended after it as salt. Every byte from index 4 onward must equal the computed
        /// digest, so a length mismatch also returns false.
        /// </summary>
        private static bool CompareSqlServer(byte[] hashBytes, string password, string hashAlgName)
        {
            // Преобразовать пароль в байты
            var passwordBytes = Encoding.Unicode.GetBytes(password);
            // Преобразовать соль SqlServer-а в байты
            var saltSqlServerBytes = hashBytes[..4];

            // Создать хэширующий алгоритм
            var hashAlg = HashAlgorithm.Create(hashAlgName);
            // Конкатенировать пароль и соль
            var concatBytes = ConcatByteArrays(passwordBytes, saltSqlServerBytes);
            // Хэшировать выражение
            var computedHashBytes = hashAlg.ComputeHash(concatBytes);
            // Неверно
            if (!computedHashBytes.SequenceEqual(hashBytes[4..]))
                return false;

            // Верно
            return true;
        }

        private static byte[] ConcatByteArrays(byte[] bytes1, byte[] bytes2)
        {
            // Конкатенировать
            var concatBytes = new byte[bytes1.Length + bytes2.Length];
            bytes1.CopyTo(concatBytes, 0);
            bytes2.CopyTo(concatBytes, bytes1.Length);
            return concatBytes;
        }

        /// <summary>
        /// Unlike the SQL Server path, the password is UTF-8, the salt is the last 10 bytes and the
        /// first 20 bytes hold the SHA-1 digest; a 60-hex-digit S: value decodes to exactly 30
        /// bytes.
        /// </summary>
        private static bool CompareOracle11G(byte[] hashBytes, string password)
        {
            // Преобразовать пароль в байты UTF-8
            var passwordBytes = Encoding.UTF8.GetBytes(password);
            // Преобразовать соль Oracle-а в байты
            var saltOracleBytes = hashBytes[^10..];

            // Создать хэширующий алгоритм
            var hashAlg = HashAlgorithm.Create("SHA1");
            // Конкатенировать пароль и соль
            var concatBytes = ConcatByteArrays(passwordBytes, saltOracleBytes);
            // Хэшировать выражение
            var computedHashBytes = hashAlg.ComputeHash(concatBytes);
            // Неверно
            if (!computedHashBytes.SequenceEqual(hashBytes[..20]))
                return false;

            // Верно
            return true;
        }

        private static byte[] HexStringToByteArray(string hashString)
        {
            // Each pair of hex digits becomes one byte, and an odd length drops the final digit,
            // so "0A1" yields the single byte 0x0A.
            var hashBytes = new byte[hashString.Length / 2];
            for (var i = 0; i < hashBytes.Length; i++)
            {
                // Convert.ToByte in base 16 throws FormatException on a non-hex pair such as "0G",
                // so a malformed hash ends in an exception rather than false.
                hashBytes[i] = Convert.ToByte(hashString.Substring(i * 2, 2), 16);
            }

            return hashBytes;
        }
    }
}
