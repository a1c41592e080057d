/*
 * Rolls target back to the previous package described by the recovery record. After assertStopped,
 * the previous files are checked against the recorded manifest hash and the verify callback. The
 * backup is then moved into place, with the failed candidate set aside as Stage.failed, and the
 * package is reconfigured, verified and registered before the marker is deleted. Integrity
 * failures throw, and an install with no previous version returns Ok false with the candidate kept
 * aside.
 */
using System;
using System.IO;

namespace JalteTec.Setup
{
    static class RecoveryExecutor
    {
        /// <summary>
        /// When the backup folder is gone but a previous version was recorded, the checks run
        /// against target itself and that copy is reconfigured in place. Directory.Move throws if
        /// Stage.failed already exists.
        /// </summary>
        internal static RecoveryResult Restore(string target,
            Func<string, bool> verify, Action configure, Action<string> register, Action assertStopped, Action<string, string> log)
        {
            var record = RecoveryRecord.Load(target);
            assertStopped();
            string old = Directory.Exists(record.Backup) ? record.Backup : target;
            if (record.HadPrevious)
            {
                if (string.IsNullOrWhiteSpace(record.Version) || string.IsNullOrWhiteSpace(record.ManifestHash) ||
                    RecoveryRecord.Hash(Path.Combine(old, "package-files.sha256")) != record.ManifestHash || !verify(old))
                {
                    throw new IOException("Previous package integrity is not confirmed");
                }
            }
            if (Directory.Exists(record.Backup))
            {
                if (Directory.Exists(target)) { Directory.Move(target, record.Stage + ".failed"); }
                Directory.Move(record.Backup, target);
            }
            else if (!record.HadPrevious)
            {
                if (Directory.Exists(target)) { Directory.Move(target, record.Stage + ".failed"); }
                log("rollback", "No previous installation; candidate retained; cleanup required");
                return new RecoveryResult { Ok = false };
            }
            configure();
            if (!verify(target)) { throw new IOException("Restored package could not be verified"); }
            register(record.Version);
            File.Delete(RecoveryRecord.Marker(target));
            log("rollback", "Previous package and registration verified");
            return new RecoveryResult { Ok = true, PreviousAvailable = true };
        }
    }
}
