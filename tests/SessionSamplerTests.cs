using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class SessionSamplerTests
{
    static SessionFrames Feed(IEnumerable<string> lines, bool include = true)
    {
        var frames = new SessionFrames();
        frames.Line("Application,ProcessID,SwapChainAddress,MsBetweenPresents", include);
        foreach (var line in lines) frames.Line(line, include);
        return frames;
    }

    static string Frame(double ms, string chain = "0x1") { return "game.exe,42," + chain + "," + ms.ToString(System.Globalization.CultureInfo.InvariantCulture); }

    [Fact]
    public void ResultGivesTheFiguresOfTheFrames()
    {
        var lines = Enumerable.Repeat(Frame(10), 98).Concat(new[] { Frame(60), Frame(120) });
        var result = Feed(lines).Result();
        Assert.Equal("available", result["status"]);
        Assert.Equal(100, result["frames"]);
        Assert.Equal(1.16, result["seconds"]);
        Assert.Equal(86.21, result["avg"]);
        Assert.Equal(8.33, result["low1"]);
        Assert.Equal(60.0, result["p99Ms"]);
        Assert.Equal(2, result["longFrames50"]);
        Assert.Equal(1, result["longFrames100"]);
    }

    [Fact]
    public void FewerThanThirtyFramesAreNoFrames()
    {
        var result = Feed(Enumerable.Repeat(Frame(16), 29)).Result();
        Assert.Equal("no-frames", result["status"]);
        Assert.Equal(29, result["frames"]);
        Assert.False(result.ContainsKey("avg"));
    }

    [Fact]
    public void ValuesThatAreNoFramesAreSkipped()
    {
        var bad = new[] { Frame(0), Frame(-5), Frame(2000.5), "game.exe,42,0x1,abc", "game.exe,42,0x1,NaN", "game.exe,42,0x1,Infinity", "game.exe,42", "game.exe,42,0x1,16" + new string(' ', 8192) };
        var frames = Feed(Enumerable.Repeat(Frame(16), 30).Concat(bad));
        Assert.Equal(30, frames.Result()["frames"]);
        Assert.Equal("no-frames", Feed(Enumerable.Repeat(Frame(16), 40), include: false).Result()["status"]);
    }

    [Fact]
    public void TheBusiestOfFourSwapChainsWins()
    {
        var lines = new List<string>();
        for (var chain = 1; chain <= 4; chain++) lines.AddRange(Enumerable.Repeat(Frame(chain * 10, "0x" + chain), 30 + chain));
        lines.AddRange(Enumerable.Repeat(Frame(5, "0x5"), 100));
        var result = Feed(lines).Result();
        Assert.Equal(34, result["frames"]);
        Assert.Equal(25.0, result["avg"]);
    }

    [Fact]
    public void TheFrameLimitSetsLimited()
    {
        var frames = Feed(Enumerable.Repeat(Frame(1), 50000));
        Assert.False(frames.Limited);
        frames.Line(Frame(1), true);
        Assert.True(frames.Limited);
        Assert.Equal(50000, frames.Result()["frames"]);
    }

    [Fact]
    public void MainRefusesTheWrongNumberOfArguments()
    {
        Assert.Equal(2, SessionSampler.Main(new[] { "a", "b" }));
    }

    [Fact]
    public void MainWritesTheCaptureErrorForABadTraceName()
    {
        var output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        try
        {
            var owner = Process.GetCurrentProcess().Id.ToString();
            Assert.Equal(0, SessionSampler.Main(new[] { "presentmon.exe", owner, output, owner, "5", "PrimeSession-bad" }));
            Assert.Equal("{\"status\":\"capture-error\",\"reason\":\"ArgumentException\"}", File.ReadAllText(output));
        }
        finally { File.Delete(output); }
    }
}
