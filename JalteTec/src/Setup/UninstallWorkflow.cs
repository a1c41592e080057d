using System;
using System.IO;
using Microsoft.Win32;

namespace JalteTec.Setup
{
    /// <summary>
    /// The uninstall's steps against the machine: the installed component, the files and the
    /// uninstall entry.
    /// </summary>
    internal sealed class WindowsUninstallOperations
    {
        readonly SetupJournal journal;
        readonly string target;
        readonly WindowsInstallOperations install;

        internal WindowsUninstallOperations(SetupJournal journal, string stage, string target, string version)
        {
            this.journal = journal; this.target = target;
            install = new WindowsInstallOperations(journal, stage, target, stage + ".previous", version);
        }

        internal int Run(string arguments, string step) { return install.Run(target, arguments, step); }
        internal ShutdownOutcome WaitForExit(Func<bool> cancelled) { return install.WaitForExit(cancelled); }

        /// <summary>
        /// Deletes the kept backups unless they are to be kept, the installed folder once it holds
        /// no link, then the uninstall entry.
        /// </summary>
        internal void Remove(bool keep)
        {
            if (!keep) { RecoveryHistory.Cleanup(target); journal.Write("uninstall-files", "Kept backups removed"); }
            AssertNoLinks(target);
            if (Directory.Exists(target)) { Directory.Delete(target, true); }
            journal.Write("uninstall-files", "Installed files removed");
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            { hklm.DeleteSubKeyTree(WindowsInstallOperations.UninstallKey, false); }
            journal.Write("uninstall-files", "Uninstall entry removed");
        }

        /// <summary>
        /// Throws when the folder, or anything inside it, is a reparse point, so a delete never
        /// follows a link out of it.
        /// </summary>
        internal static void AssertNoLinks(string path)
        {
            if (!Directory.Exists(path) && !File.Exists(path)) { return; }
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) { throw new IOException("Path is a reparse point"); }
            if (!Directory.Exists(path)) { return; }
            // A link is returned before anything below it, so the walk stops before entering it.
            foreach (var entry in Directory.EnumerateFileSystemEntries(path, "*", SearchOption.AllDirectories))
            {
                if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0) { throw new IOException("Folder holds a reparse point"); }
            }
        }
    }

    /// <summary>
    /// Runs the uninstall: verify, close, give back the product's changes, remove the files and
    /// the entry. Cancelling is honoured only in verify and close.
    /// </summary>
    static class UninstallWorkflow
    {
        internal static InstallResult Execute(WindowsUninstallOperations ops, bool restore, bool keep, Action<string> phase, Func<bool> cancelled)
        {
            phase("verify");
            var code = ops.Run("--verify-package --setup-managed", "verify");
            if (code != 0) { return Failed(SetupFailure.FromChild("verify", code)); }
            if (cancelled()) { return new InstallResult { Cancelled = true }; }
            phase("close");
            code = ops.Run("--close-running --setup-managed", "close");
            if (code != 0) { return Failed(SetupFailure.FromChild("close", code), code == 1); }
            var shutdown = ops.WaitForExit(cancelled);
            if (shutdown == ShutdownOutcome.Cancelled || cancelled()) { return new InstallResult { Cancelled = true }; }
            if (shutdown != default(ShutdownOutcome))
            {
                var busy = shutdown == ShutdownOutcome.Busy;
                return Failed(new SetupFailure
                {
                    Kind = busy ? "busy" : "unknown",
                    Title = busy ? "Удаление приостановлено" : "Не удалось проверить завершение PRIME",
                    Message = busy ? "Заверши игру и выйди из PRIME через меню в трее. Затем повтори удаление." : "Не удалось получить сведения обо всех компонентах PRIME. Файлы не менялись. Сохрани отчёт для поддержки."
                }, true);
            }
            var current = "uninstall-cleanup";
            try
            {
                phase(current);
                // The component gives back the Windows and game changes from its journal, unless
                // they are kept, and clears the current account's sign-in data.
                code = ops.Run("--wait -Uninstall" + (restore ? "" : " -KeepSettings") + " --setup-managed", current);
                // Nothing is removed yet, so the user may try again, for example without restore.
                if (code != 0) { return Failed(SetupFailure.FromChild(current, code), true); }
                current = "uninstall-files";
                phase(current);
                ops.Remove(keep);
                phase("complete");
                return new InstallResult { Ok = true };
            }
            catch (Exception ex)
            {
                var failure = SetupFailure.From(current, InstallSwap.NativeCode(ex));
                failure.StatusMessage = current + ": " + ex.GetType().Name + "; " + ex.Message;
                return Failed(failure);
            }
        }

        static InstallResult Failed(SetupFailure failure, bool retry = false)
        {
            return new InstallResult { Failure = failure, RetryAllowed = retry };
        }
    }
}
