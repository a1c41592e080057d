/*
 * Checks that every file listed in a directory's package-files.sha256 still matches its recorded
 * SHA-256 hash. The list's own signature is checked first through ScriptIntegrity.Verify. Each
 * line is then parsed, confined to the directory and hashed, and any failure returns false with a
 * reason in why.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace JalteTec
{
    internal static class PackageIntegrity
    {
        public static bool Verify(string directory, out string why)
        {
            why = "";
            try
            {
                string signed = Path.Combine(directory, "package-files.sha256");
                if (!ScriptIntegrity.Verify(signed, out why)) return false;
                // The trailing separator stops a sibling such as "JalteTec2" from passing the
                // prefix test for "JalteTec".
                string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                int checkedFiles = 0;
                foreach (string line in File.ReadAllLines(signed))
                {
                    // Each line must hold 64 hex characters, two spaces, then a relative path of
                    // at least two characters, since 64 + 2 + 2 = 68.
                    if (line.Length < 68 || line.Substring(64, 2) != "  ") throw new InvalidDataException("Некорректный список файлов");
                    string rel = line.Substring(66).Replace('/', Path.DirectorySeparatorChar);
                    string full = Path.GetFullPath(Path.Combine(root, rel));
                    if (Path.IsPathRooted(rel) || !full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Путь вне папки приложения");
                    using (SHA256 sha = SHA256.Create())
                    using (FileStream input = File.OpenRead(full))
                    {
                        // The digest is compared as lowercase hex without dashes, so the list must
                        // store lowercase hashes.
                        string actual = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
                        if (actual != line.Substring(0, 64)) { why = "Изменён файл: " + rel; return false; }
                    }
                    checkedFiles++;
                }
                // This runs only after every line has passed. A list with fewer than two entries
                // is still rejected rather than accepted as empty.
                if (checkedFiles < 2) throw new InvalidDataException("Пустой список файлов");
                return true;
            }
            catch (Exception ex) { why = ex.Message; return false; }
        }
    }
}
