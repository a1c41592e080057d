using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JalteTec.Engine;
using Xunit;

public class EngineTransportTests
{
    static MemoryStream Frame(int length, byte[] body)
    {
        var stream = new MemoryStream();
        stream.Write(BitConverter.GetBytes(length), 0, 4); stream.Write(body, 0, body.Length);
        stream.Position = 0; return stream;
    }

    [Fact]
    public void AFrameMakesTheRoundTrip()
    {
        var stream = new MemoryStream();
        EngineTransport.Write(stream, "{\"Command\":\"пауза\"}");
        EngineTransport.Write(stream, "second");
        stream.Position = 0;
        Assert.Equal("{\"Command\":\"пауза\"}", EngineTransport.Read(stream, 64));
        Assert.Equal("second", EngineTransport.Read(stream, 64));
    }

    [Fact]
    public void BadFramesAreRefused()
    {
        Assert.Throws<InvalidDataException>(() => EngineTransport.Read(Frame(0, new byte[0]), 64));
        Assert.Throws<InvalidDataException>(() => EngineTransport.Read(Frame(-4, new byte[4]), 64));
        Assert.Throws<InvalidDataException>(() => EngineTransport.Read(Frame(65, new byte[65]), 64));
        Assert.Throws<EndOfStreamException>(() => EngineTransport.Read(Frame(10, new byte[6]), 64));
        Assert.Throws<EndOfStreamException>(() => EngineTransport.Read(new MemoryStream(new byte[2]), 64));
        Assert.Throws<DecoderFallbackException>(() => EngineTransport.Read(Frame(2, new byte[] { 0xC3, 0x28 }), 64));
        Assert.Throws<InvalidDataException>(() => EngineTransport.Write(new MemoryStream(), new string('x', 2097153)));
    }
}

public class NativeRulesTests
{
    [Fact]
    public void ExcludedKeepsSystemSecurityGameAndOwnProcessesOut()
    {
        Assert.False(Native.Excluded("notepad", "/apps/notepad.exe"));
        Assert.True(Native.Excluded("notepad", ""));
        Assert.True(Native.Excluded("tool", @"C:\Program Files\ESET\tool.exe"));
        foreach (var name in new[] { "cs2", "RustClient", "JalteTecApp", "FACEIT", "BEService_battleye", "MsMpEng", "lsass", "explorer" })
            Assert.True(Native.Excluded(name, "/apps/" + name + ".exe"), name);
        Assert.False(Native.Excluded("explorer2", "/apps/explorer2.exe"));
    }

    [Fact]
    public void SameSetsIgnoresOrderAndTreatsNullAsEmpty()
    {
        Assert.True(Native.SameSets(new uint[] { 3, 1, 2 }, new uint[] { 1, 2, 3 }));
        Assert.True(Native.SameSets(null, new uint[0]));
        Assert.False(Native.SameSets(new uint[] { 1, 1 }, new uint[] { 1 }));
        Assert.False(Native.SameSets(new uint[] { 1 }, null));
    }
}

public class EngineCoreTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "engine-test-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

    [Fact]
    public void RulesAreValidatedReplacedByPathAndDeleted()
    {
        var core = new EngineCore(dir, "EngineFixtureGame");
        Assert.Equal("Укажи полный путь к программе.", Assert.Throws<ArgumentException>(() => core.Upsert(new Rule { Path = "app.exe" })).Message);
        Assert.Throws<ArgumentException>(() => core.Upsert(null));
        Assert.Throws<ArgumentException>(() => core.Upsert(new Rule { Path = "/apps/app.exe", Mode = "sometimes" }));
        Assert.Throws<ArgumentException>(() => core.Upsert(new Rule { Path = "/apps/app.exe", Action = "kill" }));
        Assert.Throws<ArgumentException>(() => core.Upsert(new Rule { Path = "/apps/app.exe", Mode = "always", Action = "cpusets" }));
        Assert.Empty(core.State.Rules);

        core.Upsert(new Rule { Path = "/apps/App.exe", Mode = "game", ValidationError = "stale" });
        core.Upsert(new Rule { Path = "/apps/../apps/APP.EXE", Mode = "always", Action = "cpusets", CpuSets = new uint[] { 256 } });
        var rule = Assert.Single(core.State.Rules);
        Assert.Equal("cpusets", rule.Action); Assert.Null(rule.ValidationError);
        Assert.Equal(new[] { "rule-added", "rule-changed" }, core.State.History.Select(h => h.Event));
        Assert.Throws<ArgumentException>(() => core.Delete("/apps/other.exe"));
        core.Delete("/APPS/app.exe");
        Assert.Empty(core.State.Rules);
    }

    [Fact]
    public void StateIsPersistedAndLoadedWithPauseAndBoundedHistory()
    {
        var core = new EngineCore(dir, null);
        Assert.False(File.Exists(Path.Combine(dir, "state.json")));
        core.Upsert(new Rule { Path = "/apps/app.exe", Mode = "always", Action = "eco" });
        core.Pause(true);
        for (var i = 0; i < 150; i++) { core.Pause(false); core.Pause(true); }
        Assert.Equal(200, core.State.History.Count);
        Assert.Empty(Directory.GetFiles(dir, "*.tmp"));

        var loaded = new EngineCore(dir, null);
        Assert.True(loaded.State.Paused);
        Assert.Equal("eco", Assert.Single(loaded.State.Rules).Action);
        Assert.Equal(200, loaded.State.History.Count);
        Assert.NotNull(loaded.State.Suppressed);
        Assert.Null(loaded.Current); Assert.Null(loaded.LastError);

        File.WriteAllText(Path.Combine(dir, "state.json"), "{broken");
        var fresh = new EngineCore(dir, null);
        Assert.Empty(fresh.State.Rules); Assert.NotNull(fresh.LastError);
    }

    [Fact]
    public void AProfileIsCapturedForManageableLiveProcessesAndRestored()
    {
        var core = new EngineCore(dir, null);
        Assert.Empty(core.CaptureProfile(new List<ProfileProcess> { new ProfileProcess { Pid = 10, Started = 5 } }));
        core.Current = new Snapshot { Processes = new List<ProcessRow> {
            new ProcessRow { Pid = 10, Started = 5, Name = "app", Path = "/apps/app.exe", CanManage = true },
            new ProcessRow { Pid = 11, Started = 5, Name = "sys", Path = "/apps/sys.exe" } } };
        var receipts = core.CaptureProfile(new List<ProfileProcess> { new ProfileProcess { Pid = 10, Started = 5 }, new ProfileProcess { Pid = 10, Started = 6 }, new ProfileProcess { Pid = 11, Started = 5 } });
        var receipt = Assert.Single(receipts);
        Assert.Equal("app", receipt.Name);
        Assert.True(DateTime.Parse(receipt.GraceUntil).ToUniversalTime() > DateTime.UtcNow);
        Assert.Equal(receipt.Id, Assert.Single(new EngineCore(dir, null).State.ProfileTargets).Id);

        core.RestoreProfile(new[] { receipt.Id });
        Assert.Empty(core.State.ProfileTargets);
        var suppressed = Assert.Single(new EngineCore(dir, null).State.Suppressed);
        Assert.Equal(10, suppressed.Pid);
        core.CaptureProfile(new List<ProfileProcess> { new ProfileProcess { Pid = 10, Started = 5 } });
        Assert.Empty(core.State.Suppressed);
        Assert.Throws<ArgumentException>(() => core.RestoreProfile(null));
    }
}
