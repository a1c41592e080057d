using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using JalteTec.RustPlus;
using JalteTec.RustPlus.StandIn;
using Xunit;

public class RustPlusProtocolTests
{
    static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", ""); }
    static byte[] Bytes(string hex) { return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray(); }

    [Fact]
    public void EachKindEncodesItsFields()
    {
        const string head = "0807" + "10AC02" + "18FEFFFFFFFFFFFFFFFF01";
        var cases = new Dictionary<RpRequest, string>
        {
            { new RpRequest { Kind = RpRequestKind.SendTeamMessage, Message = "hi" }, "6A040A026869" },
            { new RpRequest { Kind = RpRequestKind.SetEntityValue, EntityId = 5, Value = true }, "2005" + "7A020801" },
            { new RpRequest { Kind = RpRequestKind.PromoteToLeader, SteamId = 1 }, "A201020801" },
            { new RpRequest { Kind = RpRequestKind.SendClanMessage, Message = "hi" }, "C201040A026869" },
            { new RpRequest { Kind = RpRequestKind.CameraSubscribe, CameraId = "cam" }, "F201050A0363616D" },
            { new RpRequest { Kind = RpRequestKind.CameraUnsubscribe }, "FA0100" },
            { new RpRequest { Kind = RpRequestKind.CameraInput, Buttons = 3, MouseX = 1f, MouseY = -0.5f }, "82020E0803120A0D0000803F15000000BF" },
            { new RpRequest { Kind = RpRequestKind.GetMap }, "5200" },
        };
        foreach (var c in cases) Assert.Equal(head + c.Value, Hex(c.Key.Encode(7, 300, -2)));
        Assert.Equal("080110011801" + "5200", Hex(new RpRequest { Kind = RpRequestKind.GetMap }.Encode(1, 1, 1)));
        Assert.Equal(new[] { 2, 1, 1, 1, 1, 1, 1, 5 }, cases.Keys.Select(r => r.Cost));
    }

    static byte[] Build(Action<ProtoWriter> fill) { var w = new ProtoWriter(); fill(w); return w.ToArray(); }
    static ProtoWriter Of(Action<ProtoWriter> fill) { var w = new ProtoWriter(); fill(w); return w; }

    [Fact]
    public void ResponsesGiveTheirSeqSuccessOrErrorAndTheMap()
    {
        var ok = RpMessage.Decode(Build(m => m.Message(1, Of(r => { r.Varint(1, 7); r.Message(4, new ProtoWriter()); }))));
        Assert.Equal(7u, ok.Response.Seq); Assert.True(ok.Response.Success); Assert.Null(ok.Response.Error); Assert.Null(ok.Broadcast);
        var failed = RpMessage.Decode(Build(m => m.Message(1, Of(r => { r.Varint(1, 9); r.Message(5, Of(e => e.Text(1, "access_denied"))); }))));
        Assert.Equal(9u, failed.Response.Seq); Assert.False(failed.Response.Success); Assert.Equal("access_denied", failed.Response.Error);
        var map = RpMessage.Decode(Build(m => m.Message(1, Of(r => { r.Varint(1, 3); r.Message(8, Of(a => { a.Varint(1, 2000); a.Varint(2, 1500); a.Bytes(3, new byte[] { 0xFF, 0xD8, 0xFF }); a.Varint(4, 500); })); }))));
        Assert.Equal(3u, map.Response.Seq); Assert.True(map.Response.Success); Assert.Null(map.Response.Error);
        Assert.Equal(2000u, map.Response.MapWidth); Assert.Equal(1500u, map.Response.MapHeight); Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, map.Response.MapJpeg);
        var camera = RpMessage.Decode(Build(m => m.Message(1, Of(r => { r.Varint(1, 4); r.Message(20, Of(c => c.Varint(1, 160))); }))));
        Assert.True(camera.Response.Success); Assert.Null(camera.Response.MapJpeg);
    }

    [Fact]
    public void BroadcastsGiveTheTeamMessageAndTheEntityChangeSkippingUnknownFields()
    {
        var team = Of(t => { t.Varint(1, 76561198000000001); t.Text(2, "Боб"); t.Float(9, 1f); t.Text(3, "привет"); t.Text(4, "#fff"); t.Varint(5, 1700000000); });
        var data = Build(m => { m.Varint(3, 1); m.Message(2, Of(b => b.Message(5, Of(n => { n.Message(1, team); n.Varint(2, 4); })))); })
            .Concat(Bytes("3901020304050607080D01020304")).ToArray();
        var message = RpMessage.Decode(data);
        Assert.Null(message.Response);
        Assert.Equal(RpBroadcastKind.TeamMessage, message.Broadcast.Kind);
        Assert.Equal(76561198000000001UL, message.Broadcast.SenderId);
        Assert.Equal("Боб", message.Broadcast.SenderName); Assert.Equal("привет", message.Broadcast.Text);

        var entity = RpMessage.Decode(Build(m => m.Message(2, Of(b => b.Message(6, Of(e => { e.Varint(1, 42); e.Message(2, Of(p => p.Varint(1, 1))); }))))));
        Assert.Equal(RpBroadcastKind.EntityChanged, entity.Broadcast.Kind);
        Assert.Equal(42u, entity.Broadcast.EntityId); Assert.True(entity.Broadcast.Value);
        Assert.Equal(RpBroadcastKind.TeamChanged, RpMessage.Decode(Bytes("12022200")).Broadcast.Kind);
    }

    [Fact]
    public void TruncatedOrMalformedDataThrows()
    {
        var whole = Build(m => m.Message(1, Of(r => { r.Varint(1, 300); r.Message(5, Of(e => e.Text(1, "error"))); })));
        for (var length = 1; length < whole.Length; length++)
            Assert.Throws<InvalidDataException>(() => RpMessage.Decode(whole.Take(length).ToArray()));
        foreach (var hex in new[] { "0B", "0C", "0E", "0F", "00", "08FFFFFFFFFFFFFFFFFFFF01", "0A7F", "0AFFFFFFFF0F", "3D0102" })
            Assert.Throws<InvalidDataException>(() => RpMessage.Decode(Bytes(hex)));
        Assert.Throws<DecoderFallbackException>(() => RpMessage.Decode(Bytes("0A052A030A01FF")));
    }
}

public class CompanionRustClientTests : IDisposable
{
    static readonly Guid ServerId = Guid.NewGuid();
    const ulong Player = 76561198000000001;
    readonly CompanionServer server = new CompanionServer(0, ServerId, "auth-token", Player, 1234);
    readonly List<RpEvent> seen = new List<RpEvent>();

    public CompanionRustClientTests() { server.Start(); }
    public void Dispose() { server.Dispose(); }

    CompanionRustClient Client(int playerToken = 1234)
    {
        var client = new CompanionRustClient(ServerId, "auth-token", Player, playerToken) { ServerBase = "ws://127.0.0.1:" + server.Port + "/socket/" };
        client.Start();
        return client;
    }

    RpEvent Await(CompanionRustClient client, Func<RpEvent, bool> wanted)
    {
        var timer = Stopwatch.StartNew();
        while (timer.Elapsed.TotalSeconds < 10)
        {
            seen.AddRange(client.DrainEvents(100));
            var found = seen.FirstOrDefault(wanted);
            if (found != null) return found;
            Thread.Sleep(20);
        }
        throw new TimeoutException("no such event; seen: " + string.Join(", ", seen.Select(e => e.Kind + " " + e.Text)));
    }

    [Fact]
    public void ATeamMessageAnEntitySwitchAndTheMapAreAnswered()
    {
        using (var client = Client())
        {
            Assert.Equal(client.Address, Await(client, e => e.Kind == RpEventKind.Open).Text);
            Assert.True(client.IsConnected);
            var seq = client.Send(new RpRequest { Kind = RpRequestKind.SendTeamMessage, Message = "к бою" });
            var response = Await(client, e => e.Kind == RpEventKind.Response && e.Seq == seq).Message.Response;
            Assert.True(response.Success); Assert.Null(response.Error);
            var broadcast = Await(client, e => e.Kind == RpEventKind.Broadcast && e.Message.Broadcast.Kind == RpBroadcastKind.TeamMessage).Message.Broadcast;
            Assert.Equal("к бою", broadcast.Text); Assert.Equal(Player, broadcast.SenderId);
            var entity = client.Send(new RpRequest { Kind = RpRequestKind.SetEntityValue, EntityId = 77, Value = true });
            Assert.True(Await(client, e => e.Kind == RpEventKind.Response && e.Seq == entity).Message.Response.Success);
            Assert.Equal(77u, Await(client, e => e.Kind == RpEventKind.Broadcast && e.Message.Broadcast.Kind == RpBroadcastKind.EntityChanged).Message.Broadcast.EntityId);
            var map = client.Send(new RpRequest { Kind = RpRequestKind.GetMap });
            var reply = Await(client, e => e.Kind == RpEventKind.Response && e.Seq == map).Message.Response;
            Assert.True(reply.Success); Assert.Equal(CompanionServer.MapSize, reply.MapWidth); Assert.Equal(CompanionServer.MapSize, reply.MapHeight);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, reply.MapJpeg.Take(2));
        }
    }

    [Fact]
    public void AWrongPlayerTokenGetsTheServersErrorText()
    {
        using (var client = Client(999))
        {
            var seq = client.Send(new RpRequest { Kind = RpRequestKind.SendTeamMessage, Message = "hi" });
            var response = Await(client, e => e.Kind == RpEventKind.Response && e.Seq == seq).Message.Response;
            Assert.False(response.Success); Assert.Equal("access_denied", response.Error);
            Thread.Sleep(200);
            Assert.DoesNotContain(seen.Concat(client.DrainEvents(100)), e => e.Kind == RpEventKind.Broadcast);
        }
    }

    [Fact]
    public void APlayerActionGoesBeforeABackgroundRequestWaitingForTheReserve()
    {
        using (var client = Client())
        {
            Await(client, e => e.Kind == RpEventKind.Open);
            uint last = 0;
            for (var i = 0; i < 5; i++) last = client.Send(new RpRequest { Kind = RpRequestKind.GetMap });
            var timer = Stopwatch.StartNew();
            while (server.Received < 4 && timer.Elapsed.TotalSeconds < 10) Thread.Sleep(20);
            Thread.Sleep(200);
            timer.Restart();
            var entity = client.Send(new RpRequest { Kind = RpRequestKind.SetEntityValue, EntityId = 5, Value = true });
            Await(client, e => e.Kind == RpEventKind.Response && e.Seq == entity);
            Assert.InRange(timer.ElapsedMilliseconds, 0, 400);
            Assert.DoesNotContain(seen, e => e.Kind == RpEventKind.Response && e.Seq == last);
            Assert.True(Await(client, e => e.Kind == RpEventKind.Response && e.Seq == last).Message.Response.Success);
        }
    }

    [Fact]
    public void StopEndsTheSessionAndFailsWhatIsPending()
    {
        server.ReplyDelayMs = 3000;
        var client = Client();
        Await(client, e => e.Kind == RpEventKind.Open);
        var seq = client.Send(new RpRequest { Kind = RpRequestKind.GetMap });
        var timer = Stopwatch.StartNew();
        while (server.Received == 0 && timer.Elapsed.TotalSeconds < 10) Thread.Sleep(20);
        client.Stop();
        Assert.Equal("Соединение прервано", Await(client, e => e.Kind == RpEventKind.RequestFailed && e.Seq == seq).Text);
        Assert.False(client.IsConnected); Assert.False(client.IsRunning);
        var late = client.Send(new RpRequest { Kind = RpRequestKind.SendTeamMessage, Message = "late" });
        Assert.Equal("Соединение Rust+ закрыто", Await(client, e => e.Kind == RpEventKind.Error && e.Seq == late).Text);
        Assert.DoesNotContain(seen, e => e.Kind == RpEventKind.Closed || e.Kind == RpEventKind.Response);
    }
}
