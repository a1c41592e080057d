/*
 * Verifies a file against a detached ECDSA P-256 signature stored next to it under the same path
 * plus ".sig", using a public key built into the code as two base64url coordinates. The key is
 * first imported as a raw CNG public blob. If that path throws, the key is rebuilt as explicit
 * curve parameters for the portable ECDsa API. Every failure, including an exception, returns
 * false and sets why.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace JalteTec
{
    /// <summary>
    /// Проверка детачированной ECDSA P-256 / SHA-256 подписи скрипта.
    /// Публичный ключ вшит в код. Подпись — R||S (64 байта) в base64url.
    /// </summary>
    internal static class ScriptIntegrity
    {
        // Публичный ключ подписи скриптов (x/y в base64url).
        private static readonly string PubX = "mo7PYGI7r7hz525t2BWqwo4w_CGosN51slTwc-Nx7IM";
        private static readonly string PubY = "A4hxM4hb2M-FOloIX0QTGi9-8dP2W-6KwpDw88ouV4I";

        /// <summary>
        /// Maps the URL-safe alphabet back to standard base64 and restores the padding that
        /// base64url leaves out. For example, a 43-character input gains one '=' and decodes to 32
        /// bytes.
        /// </summary>
        private static byte[] B64u(string s)
        {
            s = s.Trim().Replace('-', '+').Replace('_', '/');
            while (s.Length % 4 != 0) s += "=";
            return Convert.FromBase64String(s);
        }

        /// <summary>true только если подпись есть и она совпала с файлом целиком.</summary>
        public static bool Verify(string script, out string why)
        {
            why = string.Empty;
            string sig = script + ".sig";
            if (!File.Exists(sig))
            {
                why = "нет файла подписи";
                return false;
            }
            try
            {
                byte[] data = File.ReadAllBytes(script);
                byte[] s = B64u(File.ReadAllText(sig));
                // Any other length cannot be an R||S pair for this curve, so it is refused before
                // any key work.
                if (s.Length != 64)
                {
                    why = "подпись не читается";
                    return false;
                }
                byte[] qx = B64u(PubX);
                byte[] qy = B64u(PubY);

                // Собираем CNG-блоб публичного ключа сами.
                bool ok;
                try
                {
                    // Blob layout: four magic bytes, then a little-endian key length of 32 at
                    // offset 4 with bytes 5 to 7 left zero, then X and Y of 32 bytes each.
                    byte[] blob = new byte[8 + 32 + 32];
                    blob[0] = 0x45; blob[1] = 0x43; blob[2] = 0x53; blob[3] = 0x31; // BCRYPT_ECDSA_PUBLIC_P256_MAGIC
                    blob[4] = 32; // cbKey
                    Buffer.BlockCopy(qx, 0, blob, 8, 32);
                    Buffer.BlockCopy(qy, 0, blob, 8 + 32, 32);
                    using (CngKey key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
                    using (ECDsaCng ecdsa = new ECDsaCng(key))
                    {
                        ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                        // A false result here is final; only an exception switches to the fallback
                        // below.
                        ok = ecdsa.VerifyData(data, s);
                    }
                }
                catch (Exception)
                {
                    // Запасной путь: обычный ECDsa (работает там, где CngKey ругается).
                    ECParameters p = new ECParameters
                    {
                        Curve = ECCurve.CreateFromValue("1.2.840.10045.3.1.7"), // P-256
                        Q = new ECPoint { X = qx, Y = qy }
                    };
                    using (ECDsa ecdsa = ECDsa.Create(p))
                        ok = ecdsa.VerifyData(data, s, HashAlgorithmName.SHA256);
                }
                if (ok) return true;
                why = "подпись не совпала — файл изменён";
                return false;
            }
            catch (Exception ex) { why = ex.GetType().Name + ": " + ex.Message; return false; }
        }
    }
}
