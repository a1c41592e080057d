// Stand-in: a plain Rust+ companion server on 127.0.0.1 for this machine, where the Facepunch proxy and a game
// server cannot be reached. It is not the game's server: it accepts the WebSocket of one server id and auth token,
// checks the player, answers every request with its seq (getMap with a blank map of its own) and sends team
// messages and entity switches back as broadcasts. The handshake and the frames are read from the TCP stream by
// hand (Mono's HttpListener WebSocket accept hangs), and AppRequest is decoded here with its own code, not the
// library's.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace JalteTec.RustPlus.StandIn
{
    public sealed class CompanionServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly Guid serverId;
        private readonly string expectedToken;
        private readonly ulong playerId;
        private readonly int playerToken;
        private readonly List<Connection> open = new List<Connection>();
        private volatile bool stopped;

        /// <summary>Milliseconds to wait before each answer, as a slow server would.</summary>
        public int ReplyDelayMs;
        /// <summary>Requests read so far.</summary>
        public int Received;
        /// <summary>Width and height of the stand-in's map, in the getMap answer.</summary>
        public const uint MapSize = 2000;
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public CompanionServer(int port, Guid serverId, string authToken, ulong playerId, int playerToken)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.serverId = serverId;
            // The client offers the token as base64url without padding.
            expectedToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(authToken)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            this.playerId = playerId;
            this.playerToken = playerToken;
        }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "Rust+ stand-in" }.Start();
        }

        public void Dispose()
        {
            stopped = true;
            listener.Stop();
            lock (open) foreach (Connection c in open) c.Client.Close();
        }

        private void Accept()
        {
            while (!stopped)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private sealed class Connection
        {
            public TcpClient Client;
            public Stream Stream;
        }

        private void Serve(TcpClient client)
        {
            Connection connection = new Connection { Client = client, Stream = client.GetStream() };
            try
            {
                if (!Handshake(connection.Stream)) return;
                lock (open) open.Add(connection);
                while (!stopped)
                {
                    int opcode;
                    byte[] message = ReadMessage(connection.Stream, out opcode);
                    if (message == null || opcode == 8) { Send(connection, 8, new byte[0]); return; }
                    if (opcode == 9) { Send(connection, 10, message); continue; }
                    if (opcode != 2) continue;
                    Interlocked.Increment(ref Received);
                    if (ReplyDelayMs > 0) Thread.Sleep(ReplyDelayMs);
                    Answer(connection, message);
                }
            }
            catch (Exception) { }
            finally
            {
                lock (open) open.Remove(connection);
                client.Close();
            }
        }

        /// <summary>
        /// Reads the HTTP upgrade: 404 for another server id, 403 without "rustplus.auth.v1" and
        /// the expected token among the offered subprotocols, else 101.
        /// </summary>
        private bool Handshake(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0 || head.Length > 16384) return false;
                head.Append((char)b);
            }
            string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            string[] request = lines[0].Split(' ');
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0) headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }
            string key, protocols;
            headers.TryGetValue("Sec-WebSocket-Key", out key);
            headers.TryGetValue("Sec-WebSocket-Protocol", out protocols);
            List<string> offered = new List<string>();
            foreach (string p in (protocols ?? "").Split(',')) offered.Add(p.Trim());
            string status = null;
            if (request.Length < 2 || request[1] != "/socket/" + serverId.ToString("D") || key == null) status = "404 Not Found";
            else if (!offered.Contains("rustplus.auth.v1") || !offered.Contains(expectedToken)) status = "403 Forbidden";
            if (status != null)
            {
                Write(stream, "HTTP/1.1 " + status + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                return false;
            }
            string accept;
            using (SHA1 sha = SHA1.Create())
                accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            Write(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept +
                "\r\nSec-WebSocket-Protocol: rustplus.auth.v1\r\n\r\n");
            return true;
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        private static byte[] ReadExact(Stream stream, int count)
        {
            byte[] data = new byte[count];
            for (int offset = 0; offset < count; )
            {
                int read = stream.Read(data, offset, count - offset);
                if (read <= 0) throw new EndOfStreamException();
                offset += read;
            }
            return data;
        }

        /// <summary>One whole message from masked client frames; null when the peer closed.</summary>
        private static byte[] ReadMessage(Stream stream, out int opcode)
        {
            MemoryStream message = new MemoryStream();
            opcode = -1;
            while (true)
            {
                int first = stream.ReadByte(), second = stream.ReadByte();
                if (first < 0 || second < 0) return null;
                long length = second & 0x7F;
                if (length == 126) { byte[] l = ReadExact(stream, 2); length = l[0] << 8 | l[1]; }
                else if (length == 127) { byte[] l = ReadExact(stream, 8); length = 0; foreach (byte b in l) length = length << 8 | b; }
                if (length > 16 * 1024 * 1024) throw new IOException("frame too large");
                byte[] mask = (second & 0x80) != 0 ? ReadExact(stream, 4) : null;
                byte[] payload = ReadExact(stream, (int)length);
                if (mask != null) for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
                int frameOpcode = first & 0x0F;
                // Control frames may come between the fragments of a message.
                if (frameOpcode >= 8) { opcode = frameOpcode; return payload; }
                if (frameOpcode != 0) opcode = frameOpcode;
                message.Write(payload, 0, payload.Length);
                if ((first & 0x80) != 0) return message.ToArray();
            }
        }

        private static void Send(Connection connection, int opcode, byte[] payload)
        {
            MemoryStream frame = new MemoryStream();
            frame.WriteByte((byte)(0x80 | opcode));
            if (payload.Length < 126) frame.WriteByte((byte)payload.Length);
            else if (payload.Length <= 0xFFFF) { frame.WriteByte(126); frame.WriteByte((byte)(payload.Length >> 8)); frame.WriteByte((byte)payload.Length); }
            else { frame.WriteByte(127); for (int shift = 56; shift >= 0; shift -= 8) frame.WriteByte((byte)((long)payload.Length >> shift)); }
            frame.Write(payload, 0, payload.Length);
            lock (connection) { connection.Stream.Write(frame.ToArray(), 0, (int)frame.Length); connection.Stream.Flush(); }
        }

        /// <summary>
        /// Answers one AppRequest: an error for another player or a malformed request, the map for
        /// getMap, else success; a team message and an entity switch are also broadcast to every connection.
        /// </summary>
        private void Answer(Connection connection, byte[] data)
        {
            ulong seq = 0, player = 0, entity = 0;
            long token = 0;
            int request = 0;
            byte[] body = null;
            string error = null;
            try
            {
                Wire r = new Wire(data, 0, data.Length);
                int field, type;
                while (r.Field(out field, out type))
                {
                    if (type == 0 && field == 1) seq = r.Number();
                    else if (type == 0 && field == 2) player = r.Number();
                    else if (type == 0 && field == 3) token = (int)r.Number();
                    else if (type == 0 && field == 4) entity = r.Number();
                    else if (type == 2 && field >= 8) { request = field; body = r.Block(); }
                    else r.Pass(type);
                }
                if (player != playerId || token != playerToken) error = "access_denied";
                else if (request == 0) error = "no_request";
            }
            catch (Exception) { error = "malformed_request"; }

            Message response = new Message().Number(1, seq);
            if (error != null) response.Child(5, new Message().Text(1, error));
            else if (request == 10) response.Child(8, new Message().Number(1, MapSize).Number(2, MapSize).Block(3, BlankJpeg()));
            else response.Child(4, new Message());
            Send(connection, 2, new Message().Child(1, response).Bytes());
            if (error != null) return;

            Message broadcast = null;
            if (request == 13)
            {
                Wire m = new Wire(body, 0, body.Length);
                string text = "";
                int field, type;
                while (m.Field(out field, out type)) { if (field == 1 && type == 2) text = Encoding.UTF8.GetString(m.Block()); else m.Pass(type); }
                Message team = new Message().Number(1, player).Text(2, "player " + player).Text(3, text).Text(4, "#5af")
                    .Number(5, (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                broadcast = new Message().Child(5, new Message().Child(1, team));
            }
            else if (request == 15)
            {
                Wire m = new Wire(body, 0, body.Length);
                ulong value = 0;
                int field, type;
                while (m.Field(out field, out type)) { if (field == 1 && type == 0) value = m.Number(); else m.Pass(type); }
                broadcast = new Message().Child(6, new Message().Number(1, entity).Child(2, new Message().Number(1, value)));
            }
            if (broadcast == null) return;
            byte[] bytes = new Message().Child(2, broadcast).Bytes();
            List<Connection> all;
            lock (open) all = new List<Connection>(open);
            foreach (Connection c in all)
            {
                try { Send(c, 2, bytes); } catch (Exception) { }
            }
        }

        /// <summary>A small blank placeholder image, the map picture the stand-in sends.</summary>
        private static byte[] BlankJpeg()
        {
            using (Bitmap blank = new Bitmap(16, 16))
            using (MemoryStream image = new MemoryStream())
            {
                blank.Save(image, ImageFormat.Jpeg);
                return image.ToArray();
            }
        }

        /// <summary>Protocol Buffers fields as the stand-in reads them.</summary>
        private sealed class Wire
        {
            private readonly byte[] data;
            private int at;
            private readonly int end;
            public Wire(byte[] data, int at, int end) { this.data = data; this.at = at; this.end = end; }
            public bool Field(out int field, out int type)
            {
                field = 0; type = 0;
                if (at >= end) return false;
                ulong tag = Number();
                field = (int)(tag >> 3); type = (int)(tag & 7);
                return true;
            }
            public ulong Number()
            {
                ulong value = 0;
                for (int shift = 0; ; shift += 7)
                {
                    if (at >= end || shift > 63) throw new IOException("bad varint");
                    byte b = data[at++];
                    value |= (ulong)(b & 0x7F) << shift;
                    if ((b & 0x80) == 0) return value;
                }
            }
            public byte[] Block()
            {
                ulong length = Number();
                if (length > (ulong)(end - at)) throw new IOException("short block");
                byte[] block = new byte[length];
                Array.Copy(data, at, block, 0, (int)length);
                at += (int)length;
                return block;
            }
            public void Pass(int type)
            {
                if (type == 0) Number();
                else if (type == 2) Block();
                else if (type == 1 || type == 5) { at += type == 1 ? 8 : 4; if (at > end) throw new IOException("short field"); }
                else throw new IOException("bad wire type");
            }
        }

        /// <summary>Protocol Buffers message as the stand-in writes it.</summary>
        private sealed class Message
        {
            private readonly MemoryStream data = new MemoryStream();
            private void Raw(ulong value)
            {
                for (; value >= 0x80; value >>= 7) data.WriteByte((byte)(value & 0x7F | 0x80));
                data.WriteByte((byte)value);
            }
            public Message Number(int field, ulong value) { Raw((ulong)field << 3); Raw(value); return this; }
            public Message Block(int field, byte[] value) { Raw((ulong)field << 3 | 2); Raw((ulong)value.Length); data.Write(value, 0, value.Length); return this; }
            public Message Text(int field, string value) { return Block(field, Encoding.UTF8.GetBytes(value)); }
            public Message Child(int field, Message child) { return Block(field, child.Bytes()); }
            public byte[] Bytes() { return data.ToArray(); }
        }

        /// <summary>CompanionServer &lt;port&gt; &lt;server id&gt; &lt;auth token&gt; &lt;player id&gt; &lt;player token&gt;</summary>
        public static int Main(string[] args)
        {
            if (args.Length != 5) { Console.Error.WriteLine("usage: CompanionServer <port> <server id> <auth token> <player id> <player token>"); return 2; }
            CompanionServer server = new CompanionServer(int.Parse(args[0]), Guid.Parse(args[1]), args[2], ulong.Parse(args[3]), int.Parse(args[4]));
            server.Start();
            Console.WriteLine("Rust+ stand-in on ws://127.0.0.1:" + server.Port + "/socket/" + Guid.Parse(args[1]).ToString("D"));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
