/*
 * Persists what a rollback needs and remembers old backup folders for later removal.
 * RecoveryRecord holds the stage, target and backup paths plus the previous version and manifest
 * hash. It is saved as the target.setup-recovery marker and read back by Load, and Validate runs
 * on both sides to keep every path in the target's parent folder. RecoveryHistory appends each
 * existing backup path to target.recovery-history, and Cleanup deletes those folders and then the
 * history file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace JalteTec.Setup
{
    static class RecoveryHistory
    {
        internal static string PathFor(string target) { return target + ".recovery-history"; }
        internal static void Record(RecoveryRecord r)
        {
            // Nothing is recorded when the backup folder does not exist.
            if (!Directory.Exists(r.Backup)) { return; }
            r.Validate(r.Target); var path = PathFor(r.Target);
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) { throw new IOException("Recovery history is a link"); }
            using (var s = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                // Base64 keeps each path on one line whatever characters it holds, and Flush(true)
                // pushes the line to disk before returning.
                var bytes = Encoding.UTF8.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(r.Backup)) + "\n");
                s.Write(bytes, 0, bytes.Length); s.Flush(true);
            }
        }
        internal static void Cleanup(string target)
        {
            var path = PathFor(target);
            if (!File.Exists(path)) { return; }
            var info = new FileInfo(path);
            if (info.Length > 1048576 || (info.Attributes & FileAttributes.ReparsePoint) != 0) { throw new IOException("Invalid recovery history"); }
            foreach (var line in File.ReadAllLines(path))
            {
                if (string.IsNullOrWhiteSpace(line)) { continue; }
                var encoded = Encoding.UTF8.GetString(Convert.FromBase64String(line));
                var root = Path.GetDirectoryName(target);
                var previous = Path.GetFullPath(encoded);
                // Each entry must decode to a folder beside target whose name ends in .previous
                // and that contains no links before it is deleted. A bad line throws partway
                // through, and the history file stays until every line passes. Folders already
                // removed are skipped by the Exists check on a later run.
                if (!string.Equals(Path.GetDirectoryName(previous), root, StringComparison.OrdinalIgnoreCase) ||
                    !previous.EndsWith(".previous", StringComparison.OrdinalIgnoreCase)) { throw new IOException("Invalid backup path"); }
                WindowsUninstallOperations.AssertNoLinks(previous);
                if (Directory.Exists(previous)) { Directory.Delete(previous, true); }
            }
            File.Delete(path);
        }
    }

    sealed class RecoveryRecord
    {
        internal string Stage, Target, Backup, Version, ManifestHash;
        internal bool HadPrevious;
        internal static string Marker(string target) { return target + ".setup-recovery"; }
        /// <summary>
        /// Produces uppercase hex without dashes. Restore compares it with plain string inequality,
        /// so the stored ManifestHash must use the same form.
        /// </summary>
        internal static string Hash(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path)) { return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); }
        }
        /// <summary>
        /// Rewrites the three paths as full paths, then requires Target to equal expected, Stage
        /// and Backup to share Target's parent, and all three to differ, ignoring case. For target
        /// C:\A\App, a stage at C:\A\App.new passes and one at C:\B\App.new throws. None of these
        /// paths, the marker or Stage.failed may be an existing reparse point.
        /// </summary>
        internal void Validate(string expected)
        {
            Target = Path.GetFullPath(Target); Stage = Path.GetFullPath(Stage); Backup = Path.GetFullPath(Backup);
            if (!string.Equals(Target, Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetDirectoryName(Stage), Path.GetDirectoryName(Target), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetDirectoryName(Backup), Path.GetDirectoryName(Target), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Stage, Target, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Backup, Target, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Stage, Backup, StringComparison.OrdinalIgnoreCase))
            { throw new IOException("Invalid recovery paths"); }
            foreach (var path in new[] { Target, Stage, Backup, Marker(Target), Stage + ".failed" })
            {
                if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                { throw new IOException("Recovery path is a reparse point"); }
            }
        }
        internal void Save()
        {
            Validate(Target);
            // A null Version or ManifestHash is stored as an empty string. Each field is
            // Base64-encoded UTF-8 and the fields are joined by \n, which gives exactly the six
            // lines Load expects.
            var raw = new[] { Stage, Target, Backup, Version ?? "", ManifestHash ?? "", HadPrevious ? "1" : "0" };
            var payload = string.Join("\n", Array.ConvertAll(raw, value => Convert.ToBase64String(Encoding.UTF8.GetBytes(value))));
            var marker = Marker(Target);
            // Writing a uniquely named temp file and then moving it means the marker only ever
            // appears complete. File.Move throws when a marker already exists, and the finally
            // block removes the temp file whenever the move did not happen.
            var temp = marker + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { var bytes = Encoding.UTF8.GetBytes(payload); stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                File.Move(temp, marker);
            }
            finally { if (File.Exists(temp)) { File.Delete(temp); } }
        }
        internal static RecoveryRecord Load(string target)
        {
            var marker = Marker(target);
            // FileInfo.Length throws when the marker is missing, so Load fails instead of
            // returning an empty record. The 65536-byte cap and the link check both run before the
            // file is read.
            if (new FileInfo(marker).Length > 65536 || (File.GetAttributes(marker) & FileAttributes.ReparsePoint) != 0) { throw new IOException("Invalid recovery record"); }
            var parts = File.ReadAllLines(marker);
            if (parts.Length != 6) { throw new IOException("Incomplete recovery record"); }
            parts = Array.ConvertAll(parts, value => Encoding.UTF8.GetString(Convert.FromBase64String(value)));
            // HadPrevious is true only for the exact text 1, and the decoded record must still
            // name expected as its target.
            var r = new RecoveryRecord { Stage = parts[0], Target = parts[1], Backup = parts[2], Version = parts[3], ManifestHash = parts[4], HadPrevious = parts[5] == "1" };
            r.Validate(target);
            return r;
        }
    }
}
