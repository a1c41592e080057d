using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using JalteTec.Setup;
using Xunit;

/// <summary>A folder with the install's three siblings: the target, the stage and the backup.</summary>
sealed class SetupFolders : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"));
    public string Target { get { return Path.Combine(Root, "JalteTec"); } }
    public string Stage { get { return Path.Combine(Root, "JalteTec.stage"); } }
    public string Backup { get { return Stage + ".previous"; } }
    public readonly List<string> Log = new List<string>();
    public SetupFolders() { Directory.CreateDirectory(Root); }
    public string Put(string folder, string name, string text)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name); File.WriteAllText(path, text); return path;
    }
    public void Write(string step, string message) { Log.Add(step + ": " + message); }
    internal SetupJournal Journal() { return new SetupJournal(new[] { Path.Combine(Root, "setup.log") }); }
    public void Dispose() { Directory.Delete(Root, true); }
}

public class InstallSwapTests
{
    /// <summary>Real file operations, with chosen moves failing as Windows would report them.</summary>
    sealed class FailingFiles : ISwapFiles
    {
        readonly SwapFiles real = new SwapFiles();
        public readonly Dictionary<string, int> Fail = new Dictionary<string, int>();
        public int Moves;
        public bool DirectoryExists(string path) { return real.DirectoryExists(path); }
        public bool FileExists(string path) { return real.FileExists(path); }
        public bool IsLink(string path) { return real.IsLink(path); }
        public void Copy(string source, string target) { real.Copy(source, target); }
        public void Move(string source, string target)
        {
            Moves++;
            int code;
            if (Fail.TryGetValue(source, out code)) throw new IOException("failed", unchecked((int)0x80070000u) | code);
            real.Move(source, target);
        }
    }

    [Fact]
    public void SwapActivatesTheStageKeepingTheConfigAndTheBackup()
    {
        using (var f = new SetupFolders())
        {
            f.Put(f.Target, "report-bot.cfg", "token"); f.Put(f.Target, "old.txt", "old"); f.Put(f.Stage, "new.txt", "new");
            var result = new InstallSwap(f.Write).Execute(f.Stage, f.Target, f.Backup);
            Assert.True(result.Ok); Assert.True(result.BackupRetained);
            Assert.Equal("token", File.ReadAllText(Path.Combine(f.Target, "report-bot.cfg")));
            Assert.True(File.Exists(Path.Combine(f.Target, "new.txt")));
            Assert.True(File.Exists(Path.Combine(f.Backup, "old.txt")));
            Assert.False(Directory.Exists(f.Stage));
        }
    }

    [Fact]
    public void ASharingViolationIsRetriedThenThePreviousFolderPutBack()
    {
        using (var f = new SetupFolders())
        {
            f.Put(f.Target, "old.txt", "old"); f.Put(f.Stage, "new.txt", "new");
            var files = new FailingFiles(); files.Fail[f.Stage] = 32;
            var sleeps = new List<int>();
            var result = new InstallSwap(f.Write, files, sleeps.Add).Execute(f.Stage, f.Target, f.Backup);
            Assert.False(result.Ok);
            Assert.Equal("activate-payload", result.Operation); Assert.Equal(32, result.NativeCode);
            Assert.Equal(new[] { 400, 800 }, sleeps);
            Assert.True(result.Restored); Assert.False(result.PreviousUnchanged);
            Assert.True(File.Exists(Path.Combine(f.Target, "old.txt")));
            Assert.Equal("busy", SetupFailure.FromSwap(result).Kind);
            Assert.Equal("Предыдущая установка возвращена", SetupFailure.FromSwap(result).StatusTitle);
        }
    }

    [Fact]
    public void TheBackupIsKeptWhenPuttingItBackFails()
    {
        using (var f = new SetupFolders())
        {
            f.Put(f.Target, "old.txt", "old"); f.Put(f.Stage, "new.txt", "new");
            var files = new FailingFiles(); files.Fail[f.Stage] = 5; files.Fail[f.Backup] = 5;
            var result = new InstallSwap(f.Write, files, delegate { }).Execute(f.Stage, f.Target, f.Backup);
            Assert.False(result.Ok); Assert.False(result.Restored); Assert.True(result.BackupRetained);
            Assert.Equal(3, files.Moves);
            Assert.True(File.Exists(Path.Combine(f.Backup, "old.txt")));
            Assert.Equal("Не удалось вернуть предыдущую установку", SetupFailure.FromSwap(result).StatusTitle);
        }
    }

    [Fact]
    public void RenamingThePreviousFolderRetriesWhileTheCallbackAllows()
    {
        using (var f = new SetupFolders())
        {
            f.Put(f.Target, "old.txt", "old"); f.Put(f.Stage, "new.txt", "new");
            var files = new FailingFiles(); files.Fail[f.Target] = 33;
            var asked = 0;
            var result = new InstallSwap(f.Write, files, delegate { }, () => ++asked < 3).Execute(f.Stage, f.Target, f.Backup);
            Assert.Equal("rename-previous", result.Operation); Assert.Equal(3, files.Moves); Assert.Equal(3, asked);
            Assert.True(result.PreviousUnchanged);
            files = new FailingFiles(); files.Fail[f.Target] = 33;
            new InstallSwap(f.Write, files, delegate { }, () => true).Execute(f.Stage, f.Target, f.Backup);
            Assert.Equal(6, files.Moves);
        }
    }

    [Fact]
    public void SwapRefusesPathsThatAreNotDistinctSiblings()
    {
        using (var f = new SetupFolders())
        {
            f.Put(f.Target, "old.txt", "old"); f.Put(f.Stage, "new.txt", "new");
            var result = new InstallSwap(f.Write).Execute(f.Stage, f.Target, Path.Combine(f.Root, "elsewhere", "JalteTec.previous"));
            Assert.False(result.Ok); Assert.Equal("validate-paths", result.Operation);
            Assert.True(Directory.Exists(f.Stage));
        }
    }
}

public class InstallWorkflowTests
{
    /// <summary>Scripted operations: exit codes by step, and a record of every call.</summary>
    sealed class Script : IInstallOperations
    {
        public readonly Dictionary<string, int> Codes = new Dictionary<string, int>();
        public readonly List<string> Calls = new List<string>();
        public ShutdownOutcome Shutdown;
        public SwapResult SwapResult = new SwapResult { Ok = true };
        public Func<RecoveryResult> OnRestore = () => new RecoveryResult { Ok = true, PreviousAvailable = true };
        public int Run(string directory, string arguments, string step) { Calls.Add(step); int code; return Codes.TryGetValue(step, out code) ? code : 0; }
        public ShutdownOutcome WaitForExit(Func<bool> cancelled) { Calls.Add("wait"); return Shutdown; }
        public void BeginRecovery() { Calls.Add("begin"); }
        public SwapResult Swap() { Calls.Add("swap"); return SwapResult; }
        public void Complete() { Calls.Add("complete"); }
        public void Register() { Calls.Add("register"); }
        public RecoveryResult Restore() { Calls.Add("restore"); return OnRestore(); }
    }

    static InstallResult Execute(Script ops, Func<bool> cancelled = null)
    {
        return new InstallWorkflow(ops, delegate { }, "stage", "target").Execute(cancelled ?? (() => false));
    }

    [Fact]
    public void ASuccessfulInstallRunsEveryStep()
    {
        var ops = new Script();
        Assert.True(Execute(ops).Ok);
        Assert.Equal(new[] { "verify", "close", "wait", "begin", "swap", "configure", "verify-final", "register", "complete" }, ops.Calls);
    }

    [Fact]
    public void AFailedVerifyStopsBeforeAnythingElse()
    {
        var ops = new Script(); ops.Codes["verify"] = 3;
        var result = Execute(ops);
        Assert.Equal("integrity", result.Failure.Kind); Assert.False(result.RetryAllowed);
        Assert.Equal(new[] { "verify" }, ops.Calls);
    }

    [Fact]
    public void BusyPartsAllowARetry()
    {
        var ops = new Script(); ops.Codes["close"] = 1;
        var result = Execute(ops);
        Assert.Equal("busy", result.Failure.Kind); Assert.True(result.RetryAllowed);
        ops = new Script(); ops.Codes["close"] = 4;
        Assert.False(Execute(ops).RetryAllowed);
        ops = new Script { Shutdown = ShutdownOutcome.Busy };
        result = Execute(ops);
        Assert.Equal("busy", result.Failure.Kind); Assert.True(result.RetryAllowed); Assert.DoesNotContain("begin", ops.Calls);
        ops = new Script { Shutdown = ShutdownOutcome.Incomplete };
        result = Execute(ops);
        Assert.Equal("unknown", result.Failure.Kind); Assert.True(result.RetryAllowed);
    }

    [Fact]
    public void CancellingBeforeTheSwapTouchesNoFiles()
    {
        var ops = new Script();
        Assert.True(Execute(ops, () => ops.Calls.Contains("wait")).Cancelled);
        Assert.DoesNotContain("begin", ops.Calls);
        ops = new Script { Shutdown = ShutdownOutcome.Cancelled };
        Assert.True(Execute(ops).Cancelled);
    }

    [Fact]
    public void TheFinalProcessCheckRefusesTheSwapAndAllowsARetry()
    {
        var ops = new Script { SwapResult = new SwapResult { Operation = "final-process-check", InspectionIncomplete = true, PreviousUnchanged = true } };
        var result = Execute(ops);
        Assert.True(result.RetryAllowed); Assert.Equal("unknown", result.Failure.Kind); Assert.Equal("Обновление приостановлено", result.Failure.Title);
        Assert.Equal(new[] { "verify", "close", "wait", "begin", "swap", "complete" }, ops.Calls);
    }

    [Fact]
    public void ASwapThatPutTheFilesBackNeedsNoRestore()
    {
        var ops = new Script { SwapResult = new SwapResult { Operation = "activate-payload", NativeCode = 32, Restored = true } };
        var result = Execute(ops);
        Assert.Equal("busy", result.Failure.Kind); Assert.False(result.RetryAllowed);
        Assert.DoesNotContain("restore", ops.Calls); Assert.Contains("complete", ops.Calls);
    }

    [Fact]
    public void AFailureAfterTheSwapIsRestoredOrNeedsRecovery()
    {
        var ops = new Script(); ops.Codes["configure"] = 40005;
        var result = Execute(ops);
        Assert.True(result.PreviousRestored); Assert.Equal("restored", result.Failure.Kind);
        Assert.Contains("Windows отказала в доступе", result.Failure.StatusMessage);
        Assert.DoesNotContain("register", ops.Calls);

        ops = new Script(); ops.Codes["verify-final"] = 3; ops.OnRestore = () => { throw new IOException("broken"); };
        result = Execute(ops);
        Assert.False(result.PreviousRestored); Assert.Equal("recovery-required", result.Failure.Kind);

        ops = new Script { SwapResult = new SwapResult { Operation = "activate-payload", BackupRetained = true }, OnRestore = () => new RecoveryResult { Ok = true } };
        result = Execute(ops);
        Assert.Equal("recovery-required", result.Failure.Kind); Assert.Contains("restore", ops.Calls);
    }
}

public class InAppUpdateTests
{
    [Fact]
    public void APackageWhoseSignatureDoesNotVerifyIsRejectedUntouched()
    {
        using (var f = new SetupFolders())
        {
            foreach (var folder in new[] { f.Target, f.Stage })
            {
                var a = f.Put(folder, "a.txt", "a"); f.Put(folder, "b.txt", "b");
                f.Put(folder, "package-files.sha256", string.Join("\n", new[] { "a.txt", "b.txt" }.Select(n => RecoveryRecord.Hash(Path.Combine(folder, n)).ToLowerInvariant() + "  " + n)));
                f.Put(folder, "package-files.sha256.sig", new string('A', 86));
            }
            var before = Directory.GetFileSystemEntries(f.Root, "*", SearchOption.AllDirectories).OrderBy(x => x).ToArray();
            var relaunched = false;
            var code = InAppUpdate.Execute(null, f.Stage, f.Target, f.Write, () => true, updated => relaunched = true, true, null);
            Assert.Equal(InAppUpdate.Rejected, code);
            Assert.False(relaunched);
            Assert.Contains(f.Log, line => line.StartsWith("update-preflight: Previous package rejected"));
            Assert.Equal(before, Directory.GetFileSystemEntries(f.Root, "*", SearchOption.AllDirectories).OrderBy(x => x).ToArray());
        }
    }
}

public class RecoveryTests
{
    static RecoveryRecord Record(SetupFolders f, bool hadPrevious = true)
    {
        return new RecoveryRecord { Stage = f.Stage, Target = f.Target, Backup = f.Backup, Version = "1.2.3", ManifestHash = "AB", HadPrevious = hadPrevious };
    }

    [Fact]
    public void ARecordIsSavedLoadedAndRefusedWhenInvalid()
    {
        using (var f = new SetupFolders())
        {
            Directory.CreateDirectory(f.Target);
            Record(f).Save();
            var loaded = RecoveryRecord.Load(f.Target);
            Assert.Equal(new[] { f.Stage, f.Target, f.Backup, "1.2.3", "AB" }, new[] { loaded.Stage, loaded.Target, loaded.Backup, loaded.Version, loaded.ManifestHash });
            Assert.True(loaded.HadPrevious);
            Assert.ThrowsAny<IOException>(() => Record(f).Save());
            File.WriteAllText(RecoveryRecord.Marker(f.Target), "YQ==\nYg==");
            Assert.Throws<IOException>(() => RecoveryRecord.Load(f.Target));
            var outside = Record(f); outside.Backup = Path.Combine(Path.GetTempPath(), "JalteTec.previous");
            Assert.Throws<IOException>(() => outside.Validate(f.Target));
            var same = Record(f); same.Stage = f.Target;
            Assert.Throws<IOException>(() => same.Validate(f.Target));
            Assert.Throws<IOException>(() => Record(f).Validate(f.Stage));
        }
    }

    [Fact]
    public void RestoreWithNoPreviousInstallSetsTheCandidateAside()
    {
        using (var f = new SetupFolders())
        {
            f.Put(f.Target, "new.txt", "new");
            Record(f, false).Save();
            var steps = new List<string>();
            var result = RecoveryExecutor.Restore(f.Target, d => { steps.Add("verify"); return true; }, () => steps.Add("configure"), v => steps.Add("register"), () => steps.Add("stopped"), f.Write);
            Assert.False(result.Ok); Assert.False(result.PreviousAvailable);
            Assert.Equal(new[] { "stopped" }, steps);
            Assert.True(File.Exists(Path.Combine(f.Stage + ".failed", "new.txt")));
            Assert.False(Directory.Exists(f.Target));
            Assert.True(File.Exists(RecoveryRecord.Marker(f.Target)));
        }
    }

    [Fact]
    public void RestorePutsAConfirmedPreviousPackageBack()
    {
        using (var f = new SetupFolders())
        {
            f.Put(f.Target, "new.txt", "new");
            var manifest = f.Put(f.Backup, "package-files.sha256", "list");
            var record = Record(f); record.ManifestHash = RecoveryRecord.Hash(manifest); record.Save();
            string registered = null;
            var result = RecoveryExecutor.Restore(f.Target, d => true, () => { }, v => registered = v, () => { }, f.Write);
            Assert.True(result.Ok && result.PreviousAvailable);
            Assert.Equal("1.2.3", registered);
            Assert.True(File.Exists(Path.Combine(f.Target, "package-files.sha256")));
            Assert.False(File.Exists(RecoveryRecord.Marker(f.Target)));
            f.Put(f.Backup, "package-files.sha256", "changed"); Record(f).Save();
            Assert.Throws<IOException>(() => RecoveryExecutor.Restore(f.Target, d => true, () => { }, v => { }, () => { }, f.Write));
        }
    }

    [Fact]
    public void HistoryRecordsBackupsAndCleanupDeletesThem()
    {
        using (var f = new SetupFolders())
        {
            Directory.CreateDirectory(f.Target); f.Put(f.Backup, "old.txt", "old");
            RecoveryHistory.Record(Record(f));
            RecoveryHistory.Cleanup(f.Target);
            Assert.False(Directory.Exists(f.Backup)); Assert.False(File.Exists(RecoveryHistory.PathFor(f.Target)));

            Directory.CreateDirectory(f.Backup);
            var link = Path.Combine(f.Backup, "link");
            Process.Start("ln", "-s " + Path.GetTempPath() + " " + link).WaitForExit();
            RecoveryHistory.Record(Record(f));
            Assert.Throws<IOException>(() => RecoveryHistory.Cleanup(f.Target));
            Assert.True(Directory.Exists(f.Backup));
            File.WriteAllText(RecoveryHistory.PathFor(f.Target), Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(f.Stage)) + "\n");
            Assert.Throws<IOException>(() => RecoveryHistory.Cleanup(f.Target));
        }
    }
}

public class SetupJournalTests
{
    [Fact]
    public void TheJournalMasksProfilePaths()
    {
        var journal = new SetupJournal(new string[0], @"D:\Home\Ivan", delegate { }, p => "");
        journal.Write("step", @"d:\home\ivan\x.log and C:\Users\Anna\y.txt");
        Assert.EndsWith("[step] %USERPROFILE%\\x.log and %USERPROFILE%\\y.txt\r\n", journal.Text);
    }

    [Fact]
    public void TheJournalKeepsToItsLimitsAndFallsBackToTheNextFile()
    {
        var files = new Dictionary<string, string>();
        var journal = new SetupJournal(new[] { "", "broken", "good" }, "none",
            (p, t) => { if (p == "broken") throw new IOException(); files[p] = (files.ContainsKey(p) ? files[p] : "") + t; },
            p => p == "good" ? "earlier\r\n" : "");
        journal.Write("a", new string('x', 5000));
        Assert.Equal("good", journal.SavedPath);
        Assert.StartsWith("earlier\r\n", journal.Text);
        Assert.EndsWith(" [truncated]\r\n", journal.Text);
        Assert.Equal(9 + 4096 + 14, journal.Text.Length);
        for (var i = 0; i < 40; i++) journal.Write("b", new string('y', 4000));
        Assert.Equal(131072, journal.Text.Length);
        Assert.False(journal.Text.StartsWith("earlier"));
        Assert.EndsWith(new string('y', 4000) + "\r\n", files["good"]);
    }

    [Fact]
    public void AFileThatFailsMidSessionHandsEveryLineToTheNextFile()
    {
        var files = new Dictionary<string, string>(); var broken = false;
        var journal = new SetupJournal(new[] { "first", "second" }, "none",
            (p, t) => { if (broken && p == "first") throw new IOException(); files[p] = (files.ContainsKey(p) ? files[p] : "") + t; },
            p => p == "second" ? "earlier\r\n" : "");
        journal.Write("a", "one");
        broken = true;
        journal.Write("b", "two");
        Assert.Equal("second", journal.SavedPath);
        Assert.Contains("[a] one\r\n", files["second"]);
        Assert.EndsWith("[b] two\r\n", files["second"]);
    }
}

public class SetupFailureTests
{
    [Fact]
    public void CodesMapToTheirFailures()
    {
        Assert.Equal("blocked", SetupFailure.FromChild("verify", 40225).Kind);
        Assert.Equal("access", SetupFailure.FromChild("configure", 40005).Kind);
        Assert.Equal("missing", SetupFailure.FromChild("configure", 2).Kind);
        Assert.Equal("busy", SetupFailure.FromChild("close", 1).Kind);
        Assert.Equal("unknown", SetupFailure.FromChild("configure", 1).Kind);
        Assert.Equal("integrity", SetupFailure.FromChild("verify-final", 3).Kind);
        Assert.Equal("unknown", SetupFailure.FromChild("configure", 3).Kind);
        Assert.Equal("unknown", SetupFailure.FromChild("verify", 40000 + 0x10000).Kind);
        Assert.Equal("busy", SetupFailure.From("move-files", 33).Kind);
        var swap = SetupFailure.FromSwap(new SwapResult { Operation = "final-process-check", BlockedByProcess = true, NativeCode = 5, PreviousUnchanged = true, Restored = true });
        Assert.Equal("busy", swap.Kind); Assert.Equal("Обновление приостановлено", swap.Title);
        Assert.Equal("Предыдущие файлы остались на месте", swap.StatusTitle);
        Assert.Equal("access", SetupFailure.FromSwap(new SwapResult { NativeCode = 5 }).Kind);
        Assert.Null(SetupFailure.FromSwap(new SwapResult { NativeCode = 2 }).StatusTitle);
        Assert.Equal("missing", SetupFailure.FromSwap(new SwapResult { NativeCode = 2 }).Kind);
    }
}

public class WindowsOperationsTests
{
    /// <summary>A component that records its folder and arguments and exits with the given code.</summary>
    static void Component(SetupFolders f, string folder, int code)
    {
        var path = f.Put(folder, "JalteTec.exe", "#!/bin/sh\npwd > run.txt\necho \"$@\" >> run.txt\nexit " + code + "\n");
        Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
    }

    [Fact]
    public void RunStartsTheComponentInItsFolder()
    {
        using (var f = new SetupFolders())
        {
            Component(f, f.Stage, 7);
            var journal = f.Journal();
            Assert.Equal(7, new WindowsInstallOperations(journal, f.Stage, f.Target, f.Backup, "2.0").Run(f.Stage, "--verify-package --setup-managed", "verify"));
            Assert.Equal(new[] { f.Stage, "--verify-package --setup-managed" }, File.ReadAllLines(Path.Combine(f.Stage, "run.txt")));
            Assert.Contains("[verify] Child exit code=7", journal.Text);
        }
    }

    [Fact]
    public void BeginRecoveryThenCompleteKeepsTheBackupInTheHistory()
    {
        using (var f = new SetupFolders())
        {
            var manifest = f.Put(f.Target, "package-files.sha256", "list");
            var ops = new WindowsInstallOperations(f.Journal(), f.Stage, f.Target, f.Backup, "2.0");
            ops.BeginRecovery();
            var record = RecoveryRecord.Load(f.Target);
            Assert.True(record.HadPrevious); Assert.Equal(RecoveryRecord.Hash(manifest), record.ManifestHash);
            Directory.Move(f.Target, f.Backup); Directory.CreateDirectory(f.Target);
            ops.Complete();
            Assert.False(File.Exists(RecoveryRecord.Marker(f.Target)));
            RecoveryHistory.Cleanup(f.Target);
            Assert.False(Directory.Exists(f.Backup));
        }
    }

    [Fact]
    public void AssertNoLinksRefusesAFolderHoldingALink()
    {
        using (var f = new SetupFolders())
        {
            f.Put(Path.Combine(f.Target, "sub"), "a.txt", "a");
            WindowsUninstallOperations.AssertNoLinks(f.Target);
            Process.Start("ln", "-s " + f.Root + " " + Path.Combine(f.Target, "sub", "link")).WaitForExit();
            Assert.Throws<IOException>(() => WindowsUninstallOperations.AssertNoLinks(f.Target));
            Assert.Throws<IOException>(() => WindowsUninstallOperations.AssertNoLinks(Path.Combine(f.Target, "sub", "link")));
        }
    }

    [Fact]
    public void UninstallStopsWhenVerifyFailsAndCancelsOnlyBeforeCleanup()
    {
        using (var f = new SetupFolders())
        {
            Component(f, f.Target, 3);
            var phases = new List<string>();
            var ops = new WindowsUninstallOperations(f.Journal(), f.Stage, f.Target, "2.0");
            var result = UninstallWorkflow.Execute(ops, true, false, phases.Add, () => false);
            Assert.Equal("integrity", result.Failure.Kind); Assert.Equal(new[] { "verify" }, phases);
            Component(f, f.Target, 0);
            result = UninstallWorkflow.Execute(ops, true, false, phases.Add, () => true);
            Assert.True(result.Cancelled); Assert.True(Directory.Exists(f.Target));
        }
    }
}
