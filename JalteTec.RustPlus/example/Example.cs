using System;
using System.Threading;
using JalteTec.RustPlus;

/// <summary>
/// Example &lt;server base&gt; &lt;server id&gt; &lt;auth token&gt; &lt;player id&gt; &lt;player token&gt; &lt;message&gt; [entity id]:
/// sends a team message, switches an entity on and asks for the map, prints the session's events for five seconds, stops.
/// </summary>
internal static class Example
{
    private static int Main(string[] args)
    {
        if (args.Length != 6 && args.Length != 7)
        {
            Console.Error.WriteLine("usage: JalteTec.RustPlus.Example <server base> <server id> <auth token> <player id> <player token> <message> [entity id]");
            return 2;
        }
        using (CompanionRustClient client = new CompanionRustClient(Guid.Parse(args[1]), args[2], ulong.Parse(args[3]), int.Parse(args[4])))
        {
            client.ServerBase = args[0];
            client.Start();
            Console.WriteLine("team message seq " + client.Send(new RpRequest { Kind = RpRequestKind.SendTeamMessage, Message = args[5] }));
            Console.WriteLine("entity switch seq " + client.Send(new RpRequest { Kind = RpRequestKind.SetEntityValue, EntityId = args.Length == 7 ? uint.Parse(args[6]) : 1, Value = true }));
            Console.WriteLine("map seq " + client.Send(new RpRequest { Kind = RpRequestKind.GetMap }));
            for (int i = 0; i < 50; i++)
            {
                foreach (RpEvent e in client.DrainEvents(100))
                {
                    string detail = e.Text;
                    RpResponse response = e.Message == null ? null : e.Message.Response;
                    if (response != null) detail = response.Error ?? (response.MapJpeg == null ? "success"
                        : "map " + response.MapWidth + "x" + response.MapHeight + ", " + response.MapJpeg.Length + " bytes");
                    if (e.Message != null && e.Message.Broadcast != null) detail = e.Message.Broadcast.Kind + " " + (e.Message.Broadcast.Text ?? e.Message.Broadcast.EntityId + "=" + e.Message.Broadcast.Value);
                    Console.WriteLine(e.Kind + " seq=" + e.Seq + " " + detail);
                }
                Thread.Sleep(100);
            }
            client.Stop();
        }
        return 0;
    }
}
