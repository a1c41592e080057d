/*
 * Finds what is running from an install directory and performs the directory swap that activates a
 * staged package. InstalledProcesses.Read builds a snapshot of processes whose image lies under
 * the root and of PowerShell hosts running the root's script. It also flags known games and
 * processes it cannot inspect. InstallSwap copies the existing config into the stage, renames the
 * current directory to the backup, then renames the stage into place, retrying blocked steps and
 * moving the backup back if activation fails. The result classes carry outcome flags to callers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace JalteTec.Setup
{
    internal static class InstalledProcesses
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Compares full paths against the root plus a trailing separator, so
        /// "C:\Apps\JalteTec2\x.exe" is not under "C:\Apps\JalteTec". A null path, such as an
        /// unreadable image, or a path that cannot be normalized gives false.
        /// </summary>
        internal static bool UnderRoot(string path, string root)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root)) return false;
            try
            {
                string full = Path.GetFullPath(path);
                string prefix = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Names treated as this program's processes. They are used only to decide whether an
        /// unreadable image makes the snapshot incomplete.
        /// </summary>
        private static bool PrimeName(string name)
        {
            return name.Equals("JalteTec", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("JalteTecApp", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("JalteTec.Engine", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the full image path, or null if the process cannot be opened or queried. size
        /// goes in as the buffer capacity and is updated by the call, and the handle is closed on
        /// every path.
        /// </summary>
        private static string Image(int pid)
        {
            IntPtr h = OpenProcess(0x1000, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                StringBuilder sb = new StringBuilder(32768);
                int size = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : null;
            }
            finally { CloseHandle(h); }
        }

        internal static ShutdownSnapshot Read(string root)
        {
            ShutdownSnapshot result = new ShutdownSnapshot();
            bool powershell = false;
            int currentPid;
            // The current process is skipped so the updater never lists itself as a running
            // component.
            using (Process current = Process.GetCurrentProcess()) currentPid = current.Id;
            foreach (Process p in Process.GetProcesses())
            {
                using (p)
                {
                    try
                    {
                        if (p.Id == currentPid) continue;
                        string name = p.ProcessName;
                        string image = Image(p.Id);
                        // Games are detected by process name alone, whatever directory they run
                        // from.
                        if (name.Equals("cs2", StringComparison.OrdinalIgnoreCase) || name.Equals("RustClient", StringComparison.OrdinalIgnoreCase) || name.Equals("Rust", StringComparison.OrdinalIgnoreCase))
                            result.GameActive = true;
                        // A process outside the root whose image could not be read still marks the
                        // snapshot incomplete when its name matches this program and it has not
                        // exited, because its location is unknown.
                        if (UnderRoot(image, root))
                        {
                            string started = "unavailable";
                            try
                            {
                                started = p.StartTime.ToUniversalTime().ToString("O");
                            }
                            catch { /* access and exit-time races still keep this exact blocker */ }
                            // Component is the path relative to root, e.g. "C:\Program
                            // Files\JalteTec\x.exe" gives "x.exe".
                            result.Running.Add(new RunningComponent { Pid = p.Id, Component = image.Substring(Path.GetFullPath(root).TrimEnd('\\', '/').Length + 1), Started = started });
                        }
                        else if (image == null && PrimeName(name) && !p.HasExited)
                            result.Incomplete = true;
                        // Seeing any PowerShell host triggers the slower WMI command-line query
                        // after the loop; otherwise that query is skipped.
                        if (name.Equals("powershell", StringComparison.OrdinalIgnoreCase) || name.Equals("pwsh", StringComparison.OrdinalIgnoreCase))
                            powershell = true;
                    }
                    catch (InvalidOperationException)
                    {
                        // A normal disposed process row is excluded. Do not classify the
                        // whole system as incomplete merely because Windows exited it.
                        continue;
                    }
                    catch { result.Incomplete = true; }
                }
            }
            if (powershell)
            {
                try
                {
                    // WMI is given up to five seconds. A timeout or any other query error marks
                    // the snapshot incomplete.
                    EnumerationOptions options = new EnumerationOptions { Timeout = TimeSpan.FromSeconds(5), ReturnImmediately = false };
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT ProcessId,CommandLine FROM Win32_Process WHERE Name='powershell.exe' OR Name='pwsh.exe'", options))
                    using (ManagementObjectCollection rows = searcher.Get())
                    {
                        foreach (ManagementObject row in rows)
                        {
                            using (row)
                            {
                                string commandLine = row["CommandLine"] as string;
                                // A PowerShell process whose command line cannot be read could be
                                // running the script, so it makes the snapshot incomplete.
                                if (commandLine == null) { result.Incomplete = true; continue; }
                                string script = Path.Combine(root, "JalteTec.ps1");
                                // Matches only scripts run from this root's JalteTec.ps1, by
                                // full path anywhere in the command line.
                                if (commandLine.IndexOf(script, StringComparison.OrdinalIgnoreCase) < 0) continue;
                                int pid = Convert.ToInt32(row["ProcessId"]);
                                if (!result.Running.Exists(x => x.Pid == pid))
                                    result.Running.Add(new RunningComponent { Pid = pid, Component = "legacy PowerShell / JalteTec.ps1", Started = "unavailable" });
                            }
                        }
                    }
                }
                catch { result.Incomplete = true; }
            }
            return result;
        }
    }

    /// <summary>
    /// File-system implementation of ISwapFiles; InstallSwap accepts another one through its
    /// constructor. IsLink reads attributes, so it throws for a missing path, and callers test
    /// existence first. Copy overwrites, and Move is a directory rename.
    /// </summary>
    internal sealed class SwapFiles : ISwapFiles
    {
        public bool DirectoryExists(string path) { return Directory.Exists(path); }
        public bool FileExists(string path) { return File.Exists(path); }
        public bool IsLink(string path) { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
        public void Copy(string source, string target) { File.Copy(source, target, true); }
        public void Move(string source, string target) { Directory.Move(source, target); }
    }

    internal sealed class SwapResult
    {
        /// <summary>
        /// Restored means the backup was moved back after a failed activation. BackupRetained means
        /// the previous directory still exists at the backup path. PreviousUnchanged means the
        /// target was never renamed and still exists.
        /// </summary>
        internal bool Ok, PreviousUnchanged, Restored, BackupRetained, BlockedByProcess, InspectionIncomplete;
        /// <summary>
        /// Holds the step in progress, so after a failure it names the step that threw.
        /// </summary>
        internal string Operation;
        internal int? NativeCode;
    }

    internal sealed class InstallSwap
    {
        private readonly ISwapFiles files;
        private readonly Action<string, string> log;
        private readonly Action<int> sleep;
        /// <summary>
        /// When null, a blocked rename of the previous directory gets only the normal three
        /// attempts. When set, it is asked after each wait whether to keep trying.
        /// </summary>
        private readonly Func<bool> mayRetryPreviousRename;
        internal InstallSwap(Action<string, string> log, ISwapFiles files = null, Action<int> sleep = null, Func<bool> mayRetryPreviousRename = null)
        {
            this.log = log; this.files = files ?? new SwapFiles(); this.sleep = sleep ?? Thread.Sleep; this.mayRetryPreviousRename = mayRetryPreviousRename;
        }

        /// <summary>
        /// Prefers a Win32Exception's code. Otherwise it takes the low 16 bits of an HRESULT in the
        /// 0x8007xxxx range, so 0x80070020 gives 32; any other HRESULT gives null.
        /// </summary>
        internal static int? NativeCode(Exception e)
        {
            System.ComponentModel.Win32Exception win32 = e as System.ComponentModel.Win32Exception;
            if (win32 != null) return win32.NativeErrorCode;
            uint hr = unchecked((uint)e.HResult);
            return (hr & 0xFFFF0000u) == 0x80070000u ? (int?)(hr & 0xFFFFu) : null;
        }

        private void Run(string operation, string source, string target, Action action)
        {
            for (int attempt = 1; ; attempt++)
            {
                log("move-files", "operation=" + operation + "; attempt=" + attempt + "; source=" + source + "; target=" + target);
                try { action(); log("move-files", "operation=" + operation + "; complete"); return; }
                catch (Exception e)
                {
                    int? native = NativeCode(e);
                    log("move-files", "operation=" + operation + "; native=" + (native.HasValue ? native.ToString() : "unknown") + "; hresult=0x" + e.HResult.ToString("X8") + "; type=" + e.GetType().Name);
                    // Codes 32 and 33 are retried for every step. Code 5 is retried only for
                    // rename-previous, and every other error rethrows at once.
                    bool previousBlocked = native == 32 || native == 33;
                    bool previousAccessDenied = native == 5;
                    bool canRetryPreviousRename = operation == "rename-previous" && previousBlocked && mayRetryPreviousRename != null;
                    // Six attempts apply only to a blocked rename-previous with a callback;
                    // otherwise three. For example, a step failing with 32 each time sleeps 400
                    // then 800 ms and rethrows on attempt 3. The extended case sleeps 400, 800,
                    // 1200, 1600 and 2000 ms before failing on attempt 6.
                    int allowedAttempts = canRetryPreviousRename ? 6 : 3;
                    if (attempt >= allowedAttempts || (!previousBlocked && !(operation == "rename-previous" && previousAccessDenied))) throw;
                    sleep(attempt * 400);
                    // The callback is consulted after the wait; returning false stops the retries
                    // and rethrows the last error.
                    if (canRetryPreviousRename && !mayRetryPreviousRename()) throw;
                }
            }
        }

        internal SwapResult Execute(string stage, string target, string backup)
        {
            SwapResult result = new SwapResult { Operation = "validate-paths" };
            bool renamed = false, existed = false;
            try
            {
                // Paths are normalized and stripped of a trailing separator so the sibling and
                // equality tests compare like with like.
                stage = Path.GetFullPath(stage).TrimEnd(Path.DirectorySeparatorChar);
                target = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
                backup = Path.GetFullPath(backup).TrimEnd(Path.DirectorySeparatorChar);
                StringComparison comparison = StringComparison.OrdinalIgnoreCase;
                // All three paths must share one parent and differ from each other, so each move
                // is a rename inside the same directory.
                if (!string.Equals(Path.GetDirectoryName(stage), Path.GetDirectoryName(target), comparison) ||
                    !string.Equals(Path.GetDirectoryName(stage), Path.GetDirectoryName(backup), comparison) ||
                    string.Equals(stage, target, comparison) || string.Equals(stage, backup, comparison) ||
                    string.Equals(target, backup, comparison)) throw new ArgumentException("Swap paths must be distinct siblings");
                // The stage must be a real directory, not a reparse point; IsLink runs only after
                // the existence test passes.
                if (!files.DirectoryExists(stage) || files.IsLink(stage)) throw new IOException("Invalid staged directory");
                if (files.DirectoryExists(backup) || files.FileExists(backup)) throw new IOException("Backup already exists");
                // A missing target is allowed: the swap then only renames the stage into place,
                // and no backup is made.
                existed = files.DirectoryExists(target); if (existed && files.IsLink(target)) throw new IOException("Target is a reparse point");
                if (files.FileExists(target)) throw new IOException("Target is a file");
                string cfg = Path.Combine(target, "report-bot.cfg"), stagedCfg = Path.Combine(stage, "report-bot.cfg");
                result.Operation = "preserve-config";
                // The current config is copied over the staged one before any rename, so the
                // activated payload keeps it. A link at either config path aborts before copying.
                if (existed && files.FileExists(cfg))
                {
                    if (files.IsLink(cfg) || (files.FileExists(stagedCfg) && files.IsLink(stagedCfg))) throw new IOException("Config is a reparse point");
                    Run(result.Operation, cfg, stagedCfg, () => files.Copy(cfg, stagedCfg));
                }
                // renamed is set only after the move succeeds, and it alone decides whether
                // rollback is attempted.
                if (existed) { result.Operation = "rename-previous"; Run(result.Operation, target, backup, () => files.Move(target, backup)); renamed = true; }
                result.Operation = "activate-payload"; Run(result.Operation, stage, target, () => files.Move(stage, target));
                result.Ok = true; result.BackupRetained = renamed;
                log("move-files", "activation=complete; previous-backup=" + (renamed ? backup : "none"));
            }
            catch (Exception e)
            {
                result.NativeCode = NativeCode(e);
                log("move-files", "failed-operation=" + result.Operation + "; native=" + (result.NativeCode.HasValue ? result.NativeCode.ToString() : "unknown") + "; type=" + e.GetType().Name);
                // Rollback is needed only once the previous directory was renamed. Otherwise
                // PreviousUnchanged is true only when a target existed and is still present.
                if (renamed)
                {
                    try
                    {
                        // Rollback never moves onto an occupied target path. On any rollback
                        // failure, BackupRetained reports whether the backup directory still
                        // exists.
                        if (files.DirectoryExists(target) || files.FileExists(target)) throw new IOException("Rollback target occupied");
                        Run("restore-previous", backup, target, () => files.Move(backup, target));
                        result.Restored = true; log("move-files", "rollback=restored");
                    }
                    catch (Exception restore)
                    {
                        result.BackupRetained = files.DirectoryExists(backup);
                        log("move-files", "rollback=failed; native=" + (NativeCode(restore).HasValue ? NativeCode(restore).ToString() : "unknown") + "; backup-retained=" + result.BackupRetained + "; backup=" + backup);
                    }
                }
                else result.PreviousUnchanged = existed && files.DirectoryExists(target);
                log("move-files", "previous-unchanged=" + result.PreviousUnchanged + "; restored=" + result.Restored);
            }
            return result;
        }
    }

    internal sealed class RecoveryResult
    {
        internal bool Ok, PreviousAvailable;
    }

    /// <summary>
    /// Outcome of the install workflow. A new instance has Ok false and Failure null, which
    /// InAppUpdate.Execute relies on after a thrown transaction.
    /// </summary>
    internal sealed class InstallResult
    {
        internal bool Ok, RetryAllowed, Cancelled, PreviousRestored;
        internal SetupFailure Failure;
    }
}
