/*
 * Drives an in-app update of the installed program directory from a staged copy and turns the
 * outcome into an exit code. Run lets only one setup proceed through a machine-wide named mutex,
 * then checks the paths, the caller's identity and the running processes before handing off to
 * Execute. Execute verifies both packages, skips a pair that already failed automatically and runs
 * the install workflow. Afterwards it reads the on-disk package list to decide whether the new
 * version is active, the old one is intact, or recovery is needed. A registry value remembers the
 * failed pair.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;
namespace JalteTec.Setup
{
    internal static class InAppUpdate
    {
        /// <summary>
        /// Result codes returned instead of 0, which means the new version is active and has been
        /// relaunched.
        /// </summary>
        internal const int Retry = 21;
        internal const int Restored = 22;
        internal const int Rejected = 23;
        internal const int RecoveryRequired = 24;
        internal const int RepeatDeferred = 25;

        internal static int Run(SetupJournal journal, string stage, string target, string backup, string version, bool automatic)
        {
            try
            {
                using (Mutex setup = new Mutex(false, @"Global\JalteTec.Setup"))
                {
                    bool owned;
                    // A zero timeout makes a concurrent setup return Retry at once. An abandoned
                    // mutex still grants ownership, so a holder that exited without releasing it
                    // does not block later updates.
                    try { owned = setup.WaitOne(0); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned) return Retry;
                    try
                    {
                        string expectedTarget = Path.Combine(Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)), "JalteTec");
                        ValidateInstallPaths(stage, target, backup, expectedTarget);
                        if (!OwnsInteractiveSession()) throw new IOException("Update needs elevation by the same Windows user");
                        ShutdownSnapshot preflight = InstalledProcesses.Read(target);
                        if (preflight.GameActive || preflight.Incomplete)
                        {
                            journal.Write("update-preflight", "A game is active or process inspection is incomplete");
                            return Retry;
                        }
                        WindowsInstallOperations operations = new WindowsInstallOperations(journal, stage, target, backup, version, true);
                        // The restart check takes a fresh process snapshot when Execute calls it,
                        // after the workflow has run, not the preflight one.
                        return Execute(operations, stage, target, journal.Write, () => InstalledProcesses.Read(target).Clear, updated => Relaunch(target, updated), automatic, new FailedAttemptRegistry());
                    }
                    finally { setup.ReleaseMutex(); }
                }
            }
            catch (Exception ex)
            {
                int? code = (ex as System.ComponentModel.Win32Exception) == null ? (int?)null : ((System.ComponentModel.Win32Exception)ex).NativeErrorCode;
                journal.Write("update", ex.GetType().Name + "; native=" + (code.HasValue ? code.ToString() : "unknown") + "; " + ex.Message);
                return Rejected;
            }
        }

        internal static void ValidateInstallPaths(string stage, string target, string backup, string expected)
        {
            RecoveryRecord record = new RecoveryRecord { Stage = stage, Target = target, Backup = backup };
            record.Validate(expected);
            // The backup must be the staging path plus ".previous". Stage and target must already
            // exist, and nothing may occupy the backup path yet.
            if (!string.Equals(record.Backup, record.Stage + ".previous", StringComparison.OrdinalIgnoreCase) ||
                !Directory.Exists(record.Target) || !Directory.Exists(record.Stage) ||
                Directory.Exists(record.Backup) || File.Exists(record.Backup))
                throw new IOException("Invalid existing installation or staging directory");
            if (File.Exists(RecoveryRecord.Marker(record.Target)))
                throw new IOException("Previous installation still needs recovery");
            if ((File.GetAttributes(Path.GetDirectoryName(record.Target)) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Installation parent is a reparse point");
        }

        internal static int Execute(IInstallOperations ops, string stage, string target, Action<string,string> log, Func<bool> previousMayRestart, Action<bool> relaunch, bool automatic, IFailedAttempt failedAttempt)
        {
            string targetReason;
            // Both the installed and the staged package must pass full integrity checks before
            // anything changes; either failure returns Rejected.
            if (!PackageIntegrity.Verify(target, out targetReason)) { log("update-preflight", "Previous package rejected: " + targetReason); return Rejected; }
            string stageReason;
            if (!PackageIntegrity.Verify(stage, out stageReason)) { log("update-preflight", "Staged package rejected: " + stageReason); return Rejected; }

            string previous = RecoveryRecord.Hash(Path.Combine(target, "package-files.sha256"));
            string replacement = RecoveryRecord.Hash(Path.Combine(stage, "package-files.sha256"));
            // The pair is identified by the hashes of both list files, so the same old and new
            // combination always gives the same fingerprint.
            string fingerprint = previous + ":" + replacement;
            // The registry is read only for automatic runs, so a manual retry proceeds even after
            // a recorded failure. A read that throws escapes to Run's catch, which returns
            // Rejected.
            if (automatic && string.Equals(failedAttempt.Read(), fingerprint, StringComparison.Ordinal))
            {
                log("update-preflight", "Previous attempt for this pair was restored; manual retry available");
                return RepeatDeferred;
            }

            bool closeSucceeded = false;
            InstallResult result;
            try
            {
                // closeSucceeded records that the workflow reached its "wait" phase. Without it
                // the old version is never reopened after a failure.
                result = new InstallWorkflow(ops, phase => { if (phase == "wait") closeSucceeded = true; log("in-app-update", phase); }, stage, target).Execute(() => false);
            }
            catch (Exception ex) { log("in-app-update", "Transaction stopped: " + ex.GetType().Name); result = new InstallResult(); }
            if (File.Exists(RecoveryRecord.Marker(target))) return RecoveryRequired;

            string markerPath = Path.Combine(target, "package-files.sha256");
            string verifyReason;
            // Success is judged from the disk as well as from the result: the active list must
            // hash to the staged one and the whole package must verify.
            if (result.Ok && File.Exists(markerPath) && RecoveryRecord.Hash(markerPath) == replacement && PackageIntegrity.Verify(target, out verifyReason))
            {
                relaunch(true);
                return 0;
            }
            if (result.Failure != null) log("in-app-update", "Stopped: " + result.Failure.Kind);
            // If the target also no longer holds an intact copy of the previous package, neither
            // version is relaunched.
            if (!File.Exists(markerPath) || RecoveryRecord.Hash(markerPath) != previous || !PackageIntegrity.Verify(target, out verifyReason))
                return RecoveryRequired;
            if (closeSucceeded && previousMayRestart())
            {
                // The fingerprint is recorded before reopening, so the next automatic attempt for
                // this pair returns RepeatDeferred. If recording throws, the old version is not
                // reopened.
                try { failedAttempt.Record(fingerprint); }
                catch (Exception ex) { log("in-app-update", "Previous version restored. Reopen it manually; retry marker not written: " + ex.GetType().Name); return Restored; }
                relaunch(false);
                return Restored;
            }
            // A failure before the "wait" phase, or a false restart check, returns Retry without
            // relaunching anything.
            return Retry;
        }

        private static void Relaunch(string target, bool updated)
        {
            // Shell execution is off because EnvironmentVariables is applied only to processes
            // started directly.
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(target, "JalteTec.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = target
            };
            psi.EnvironmentVariables["PRIME_INAPP_UPDATE_RESULT"] = updated ? "updated" : "restored";
            using (Process process = Process.Start(psi))
            {
                // The Process object is disposed without waiting for the new process. An exception
                // here propagates out of Execute to Run, which returns Rejected.
                if (process == null) throw new IOException("Could not reopen PRIME");
            }
        }

        internal interface IFailedAttempt
        {
            string Read();
            void Record(string fingerprint);
        }

        private sealed class FailedAttemptRegistry : IFailedAttempt
        {
            /// <summary>
            /// The value lives under the program's uninstall entry in the 64-bit registry view, so
            /// both methods throw if the installation is not registered there.
            /// </summary>
            private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\JalteTec";
            private const string Value = "FailedAutomaticUpdatePair";
            public string Read()
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey install = hklm.OpenSubKey(Key))
                {
                    if (install == null) throw new IOException("Existing installation is not registered");
                    // A missing value reads as the default and a non-string value as null. Neither
                    // equals a fingerprint, which always contains a colon.
                    return install.GetValue(Value, "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                }
            }
            public void Record(string fingerprint)
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey install = hklm.OpenSubKey(Key, true))
                {
                    if (install == null) throw new IOException("Previous installation is not registered");
                    install.SetValue(Value, fingerprint, RegistryValueKind.String);
                }
            }
        }

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WTSQuerySessionInformation(IntPtr server, int session, int kind, out IntPtr buffer, out int bytes);
        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr buffer);
        private static bool OwnsInteractiveSession()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                // The process must be elevated, and its user SID must equal the SID that the two
                // session strings translate to.
                if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) return false;
                string domain = ReadSessionText(5), user = ReadSessionText(7);
                if (string.IsNullOrWhiteSpace(domain) || string.IsNullOrWhiteSpace(user)) return false;
                SecurityIdentifier expected = (SecurityIdentifier)new NTAccount(user, domain).Translate(typeof(SecurityIdentifier));
                return expected.Equals(identity.User);
            }
        }
        private static string ReadSessionText(int kind)
        {
            IntPtr buffer;
            int bytes;
            // Reads one text attribute of the session. A failed call, or a buffer of two bytes or
            // fewer (room for at most the UTF-16 terminator), gives an empty string.
            if (!WTSQuerySessionInformation(IntPtr.Zero, -1, kind, out buffer, out bytes)) return "";
            try { return bytes > 2 ? Marshal.PtrToStringUni(buffer) : ""; }
            finally { WTSFreeMemory(buffer); }
        }
    }
}
