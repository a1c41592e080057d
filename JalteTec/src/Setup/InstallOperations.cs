using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace JalteTec.Setup
{
    /// <summary>
    /// The steps InstallWorkflow and InAppUpdate run against the machine; tests script them.
    /// </summary>
    internal interface IInstallOperations
    {
        int Run(string directory, string arguments, string step);
        ShutdownOutcome WaitForExit(Func<bool> cancelled);
        void BeginRecovery();
        SwapResult Swap();
        void Complete();
        void Register();
        RecoveryResult Restore();
    }

    /// <summary>
    /// The default value means every part stopped; Incomplete means the processes could not all
    /// be inspected.
    /// </summary>
    internal enum ShutdownOutcome { Stopped, Cancelled, Busy, Incomplete }

    internal sealed class ShutdownSnapshot
    {
        internal bool GameActive, Incomplete;
        internal readonly List<RunningComponent> Running = new List<RunningComponent>();
        /// <summary>
        /// No component runs from the install folder, no game runs, and every process was inspected.
        /// </summary>
        internal bool Clear { get { return !GameActive && !Incomplete && Running.Count == 0; } }
    }

    internal sealed class RunningComponent
    {
        internal int Pid;
        internal string Component, Started;
    }

    internal interface ISwapFiles
    {
        bool DirectoryExists(string path);
        bool FileExists(string path);
        bool IsLink(string path);
        void Copy(string source, string target);
        void Move(string source, string target);
    }

    internal sealed class WindowsInstallOperations : IInstallOperations
    {
        internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\JalteTec";
        /// <summary>
        /// How long WaitForExit polls for the closed parts to exit, and how often.
        /// </summary>
        const int WaitMs = 30000, PollMs = 500;
        readonly SetupJournal journal;
        readonly string stage, target, backup, version;
        readonly bool inAppUpdate;

        /// <summary>
        /// An in-app update is started by the application that is closing for it, so its files
        /// may stay locked for a moment: renaming the previous folder is then retried for as long
        /// as no component or game runs.
        /// </summary>
        internal WindowsInstallOperations(SetupJournal journal, string stage, string target, string backup, string version, bool inAppUpdate = false)
        {
            this.journal = journal; this.stage = stage; this.target = target; this.backup = backup; this.version = version; this.inAppUpdate = inAppUpdate;
        }

        /// <summary>
        /// Starts the package's component the way Program's "run" mode does and returns its exit code.
        /// </summary>
        public int Run(string directory, string arguments, string step)
        {
            var component = Path.Combine(directory, "JalteTec.exe");
            journal.Write(step, "Starting component=" + component + "; arguments=" + arguments);
            var start = new ProcessStartInfo(component, arguments) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = directory };
            using (var process = Process.Start(start))
            {
                if (process == null) { throw new InvalidOperationException("Process.Start returned null"); }
                process.WaitForExit(); journal.Write(step, "Child exit code=" + process.ExitCode);
                return process.ExitCode;
            }
        }

        public ShutdownOutcome WaitForExit(Func<bool> cancelled)
        {
            var timer = Stopwatch.StartNew();
            while (true)
            {
                var snapshot = InstalledProcesses.Read(target);
                if (snapshot.Clear) { journal.Write("wait", "All components stopped"); return ShutdownOutcome.Stopped; }
                if (cancelled()) { return ShutdownOutcome.Cancelled; }
                if (timer.ElapsedMilliseconds >= WaitMs)
                {
                    journal.Write("wait", Describe(snapshot));
                    return snapshot.Running.Count > 0 || snapshot.GameActive ? ShutdownOutcome.Busy : ShutdownOutcome.Incomplete;
                }
                Thread.Sleep(PollMs);
            }
        }

        static string Describe(ShutdownSnapshot snapshot)
        {
            var text = "game=" + snapshot.GameActive + "; incomplete=" + snapshot.Incomplete;
            foreach (var running in snapshot.Running) { text += "; running=" + running.Component + " pid=" + running.Pid + " started=" + running.Started; }
            return text;
        }

        public void BeginRecovery()
        {
            bool previous = Directory.Exists(target);
            string manifest = Path.Combine(target, "package-files.sha256");
            var record = new RecoveryRecord
            {
                Stage = stage, Target = target, Backup = backup, HadPrevious = previous,
                Version = previous ? InstalledVersion() ?? "" : "",
                ManifestHash = previous && File.Exists(manifest) ? RecoveryRecord.Hash(manifest) : ""
            };
            record.Save();
            journal.Write("recovery", "Recovery point saved; previous=" + previous + "; version=" + record.Version);
        }

        public SwapResult Swap()
        {
            var snapshot = InstalledProcesses.Read(target);
            if (!snapshot.Clear)
            {
                journal.Write("move-files", "Final process check failed; " + Describe(snapshot));
                bool blocked = snapshot.Running.Count > 0 || snapshot.GameActive;
                return new SwapResult { Operation = "final-process-check", BlockedByProcess = blocked, InspectionIncomplete = !blocked, PreviousUnchanged = Directory.Exists(target) };
            }
            Func<bool> mayRetry = null;
            if (inAppUpdate) { mayRetry = () => InstalledProcesses.Read(target).Clear; }
            return new InstallSwap(journal.Write, null, null, mayRetry).Execute(stage, target, backup);
        }

        public void Complete()
        {
            RecoveryHistory.Record(RecoveryRecord.Load(target));
            File.Delete(RecoveryRecord.Marker(target));
            journal.Write("recovery", "Recovery point closed");
        }

        public void Register() { Register(version); }

        void Register(string registered)
        {
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = hklm.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", "JALTETEC");
                key.SetValue("DisplayVersion", registered ?? "");
                key.SetValue("InstallLocation", target);
                key.SetValue("UninstallString", "\"" + Path.Combine(target, "JalteTec.Setup.exe") + "\" uninstall \"\" \"" + stage + "\" \"" + target + "\" \"" + stage + ".previous\"");
            }
            journal.Write("register", "Uninstall entry written; version=" + registered);
        }

        static string InstalledVersion()
        {
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = hklm.OpenSubKey(UninstallKey))
            {
                return key == null ? null : key.GetValue("DisplayVersion") as string;
            }
        }

        public RecoveryResult Restore()
        {
            return RecoveryExecutor.Restore(target,
                directory =>
                {
                    string why;
                    if (PackageIntegrity.Verify(directory, out why)) { return true; }
                    journal.Write("rollback", "Package rejected: " + why);
                    return false;
                },
                () =>
                {
                    var code = Run(target, "--wait -Install --setup-managed", "rollback");
                    if (code != 0) { throw new IOException("Configure of the restored package failed; exit code=" + code); }
                },
                Register,
                () =>
                {
                    var snapshot = InstalledProcesses.Read(target);
                    if (!snapshot.Clear) { throw new IOException("Components still run or could not be inspected; " + Describe(snapshot)); }
                },
                journal.Write);
        }
    }
}
