using System;
using System.IO;
using System.Text;

namespace JalteTec.RustPlus
{
    public enum RpRequestKind
    {
        SendTeamMessage, SetEntityValue, PromoteToLeader, SendClanMessage,
        CameraSubscribe, CameraUnsubscribe, CameraInput, GetMap
    }

    /// <summary>Запрос Rust+ (AppRequest): вид и значения, которые он отправляет.</summary>
    public sealed class RpRequest
    {
        public RpRequestKind Kind;
        /// <summary>Текст сообщения команды или клана.</summary>
        public string Message;
        public uint EntityId;
        /// <summary>Включить или выключить сущность (SetEntityValue).</summary>
        public bool Value;
        public ulong SteamId;
        public string CameraId;
        public int Buttons;
        public float MouseX, MouseY;

        /// <summary>Token cost in the server's bucket: getMap 5, sendTeamMessage 2, every other request 1.</summary>
        public int Cost { get { return Kind == RpRequestKind.GetMap ? 5 : Kind == RpRequestKind.SendTeamMessage ? 2 : 1; } }

        /// <summary>AppRequest bytes: seq=1, playerId=2, playerToken=3, entityId=4, then the kind's own field.</summary>
        public byte[] Encode(uint seq, ulong playerId, int playerToken)
        {
            ProtoWriter w = new ProtoWriter();
            w.Varint(1, seq);
            w.Varint(2, playerId);
            // int32 is written sign-extended, so a negative token takes ten bytes.
            w.Varint(3, (ulong)(long)playerToken);
            ProtoWriter body = new ProtoWriter();
            switch (Kind)
            {
                case RpRequestKind.SendTeamMessage: body.Text(1, Message); w.Message(13, body); break;
                case RpRequestKind.SetEntityValue: w.Varint(4, EntityId); body.Varint(1, Value ? 1UL : 0UL); w.Message(15, body); break;
                case RpRequestKind.PromoteToLeader: body.Varint(1, SteamId); w.Message(20, body); break;
                case RpRequestKind.SendClanMessage: body.Text(1, Message); w.Message(24, body); break;
                case RpRequestKind.CameraSubscribe: body.Text(1, CameraId); w.Message(30, body); break;
                case RpRequestKind.CameraUnsubscribe: w.Message(31, body); break;
                case RpRequestKind.CameraInput:
                    ProtoWriter delta = new ProtoWriter();
                    delta.Float(1, MouseX); delta.Float(2, MouseY);
                    body.Varint(1, (ulong)(long)Buttons); body.Message(2, delta); w.Message(32, body); break;
                case RpRequestKind.GetMap: w.Message(10, body); break;
                default: throw new ArgumentException("Неизвестный запрос Rust+");
            }
            return w.ToArray();
        }
    }

    public enum RpEventKind { Connecting, Open, Closed, Error, RequestFailed, Response, Broadcast }

    /// <summary>Событие сеанса: подключение, ответ, рассылка сервера или ошибка.</summary>
    public sealed class RpEvent
    {
        public RpEventKind Kind;
        public string Text;
        /// <summary>Номер запроса; 0 у событий без запроса.</summary>
        public uint Seq;
        public int Attempt;
        public RpMessage Message;
    }

    public enum RpBroadcastKind { Other, TeamChanged, TeamMessage, EntityChanged, ClanChanged, ClanMessage, CameraRays }

    public sealed class RpResponse
    {
        public uint Seq;
        public bool Success;
        /// <summary>Текст ошибки сервера, или null.</summary>
        public string Error;
        /// <summary>Карта ответа на GetMap (AppMap): размеры и JPEG; 0 и null у других ответов.</summary>
        public uint MapWidth, MapHeight;
        public byte[] MapJpeg;
    }

    public sealed class RpBroadcast
    {
        public RpBroadcastKind Kind;
        public ulong SenderId;
        public string SenderName, Text;
        public uint EntityId;
        public bool Value;
    }

    /// <summary>Сообщение сервера (AppMessage): ответ на запрос или рассылка.</summary>
    public sealed class RpMessage
    {
        public RpResponse Response;
        public RpBroadcast Broadcast;

        /// <summary>Unknown fields are skipped by wire type; malformed or truncated data throws.</summary>
        public static RpMessage Decode(byte[] data)
        {
            if (data == null) throw new ArgumentNullException("data");
            RpMessage message = new RpMessage();
            ProtoReader r = new ProtoReader(data, 0, data.Length);
            int field, wire;
            while (r.Next(out field, out wire))
            {
                if (field == 1 && wire == 2) message.Response = DecodeResponse(r.Message());
                else if (field == 2 && wire == 2) message.Broadcast = DecodeBroadcast(r.Message());
                else r.Skip(wire);
            }
            return message;
        }

        private static RpResponse DecodeResponse(ProtoReader r)
        {
            RpResponse response = new RpResponse();
            int field, wire;
            while (r.Next(out field, out wire))
            {
                if (field == 1 && wire == 0) response.Seq = (uint)r.Varint();
                else if (field == 5 && wire == 2) response.Error = FirstText(r.Message(), 1) ?? string.Empty;
                else if (field == 8 && wire == 2)
                {
                    response.Success = true;
                    ProtoReader map = r.Message();
                    int f, w;
                    while (map.Next(out f, out w))
                    {
                        if (f == 1 && w == 0) response.MapWidth = (uint)map.Varint();
                        else if (f == 2 && w == 0) response.MapHeight = (uint)map.Varint();
                        else if (f == 3 && w == 2) response.MapJpeg = map.Bytes();
                        else map.Skip(w);
                    }
                }
                // The empty success (4) and a reply's other data (info, camera info, ...) count as success.
                else if (field >= 4 && wire == 2) { r.Message(); response.Success = true; }
                else r.Skip(wire);
            }
            return response;
        }

        private static RpBroadcast DecodeBroadcast(ProtoReader r)
        {
            RpBroadcast broadcast = new RpBroadcast();
            int field, wire;
            while (r.Next(out field, out wire))
            {
                if (wire != 2) { r.Skip(wire); continue; }
                ProtoReader body = r.Message();
                switch (field)
                {
                    case 4: broadcast.Kind = RpBroadcastKind.TeamChanged; break;
                    case 5:
                        broadcast.Kind = RpBroadcastKind.TeamMessage;
                        // AppNewTeamMessage.message=1 is the AppTeamMessage.
                        int f, w;
                        while (body.Next(out f, out w))
                        {
                            if (f != 1 || w != 2) { body.Skip(w); continue; }
                            ProtoReader team = body.Message();
                            while (team.Next(out f, out w))
                            {
                                if (f == 1 && w == 0) broadcast.SenderId = team.Varint();
                                else if (f == 2 && w == 2) broadcast.SenderName = team.Text();
                                else if (f == 3 && w == 2) broadcast.Text = team.Text();
                                else team.Skip(w);
                            }
                        }
                        break;
                    case 6:
                        broadcast.Kind = RpBroadcastKind.EntityChanged;
                        while (body.Next(out f, out w))
                        {
                            if (f == 1 && w == 0) broadcast.EntityId = (uint)body.Varint();
                            else if (f == 2 && w == 2)
                            {
                                ProtoReader payload = body.Message();
                                while (payload.Next(out f, out w)) { if (f == 1 && w == 0) broadcast.Value = payload.Varint() != 0; else payload.Skip(w); }
                            }
                            else body.Skip(w);
                        }
                        break;
                    case 7: broadcast.Kind = RpBroadcastKind.ClanChanged; break;
                    case 8: broadcast.Kind = RpBroadcastKind.ClanMessage; break;
                    case 10: broadcast.Kind = RpBroadcastKind.CameraRays; break;
                }
            }
            return broadcast;
        }

        private static string FirstText(ProtoReader r, int wanted)
        {
            string text = null;
            int field, wire;
            while (r.Next(out field, out wire))
            {
                if (field == wanted && wire == 2) text = r.Text();
                else r.Skip(wire);
            }
            return text;
        }
    }

    /// <summary>Protocol Buffers writer for the few field kinds the requests use.</summary>
    internal sealed class ProtoWriter
    {
        private readonly MemoryStream data = new MemoryStream();

        private void Raw(ulong value)
        {
            while (value >= 0x80) { data.WriteByte((byte)(value | 0x80)); value >>= 7; }
            data.WriteByte((byte)value);
        }
        public void Varint(int field, ulong value) { Raw((ulong)(field << 3)); Raw(value); }
        public void Float(int field, float value)
        {
            Raw((ulong)(field << 3 | 5));
            byte[] bytes = BitConverter.GetBytes(value);
            if (!BitConverter.IsLittleEndian) Array.Reverse(bytes);
            data.Write(bytes, 0, 4);
        }
        public void Bytes(int field, byte[] value) { Raw((ulong)(field << 3 | 2)); Raw((ulong)value.Length); data.Write(value, 0, value.Length); }
        public void Text(int field, string value) { Bytes(field, Encoding.UTF8.GetBytes(value ?? string.Empty)); }
        public void Message(int field, ProtoWriter body) { Bytes(field, body.ToArray()); }
        public byte[] ToArray() { return data.ToArray(); }
    }

    /// <summary>Protocol Buffers reader over a slice; every read past the slice throws.</summary>
    internal sealed class ProtoReader
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
        private readonly byte[] data;
        private int pos;
        private readonly int end;

        public ProtoReader(byte[] data, int offset, int end) { this.data = data; pos = offset; this.end = end; }

        public bool Next(out int field, out int wire)
        {
            field = 0; wire = 0;
            if (pos >= end) return false;
            ulong tag = Varint();
            field = (int)(tag >> 3); wire = (int)(tag & 7);
            if (field <= 0 || tag >> 3 > 536870911) throw new InvalidDataException("Rust+: неверный номер поля");
            return true;
        }

        public ulong Varint()
        {
            ulong value = 0;
            for (int shift = 0; shift < 70; shift += 7)
            {
                if (pos >= end) throw new InvalidDataException("Rust+: сообщение обрезано");
                byte b = data[pos++];
                value |= (ulong)(b & 0x7F) << shift;
                if (b < 0x80) return value;
            }
            throw new InvalidDataException("Rust+: слишком длинное число");
        }

        private int Take(int count)
        {
            if (count < 0 || count > end - pos) throw new InvalidDataException("Rust+: сообщение обрезано");
            int start = pos; pos += count; return start;
        }

        public ProtoReader Message()
        {
            ulong length = Varint();
            if (length > int.MaxValue) throw new InvalidDataException("Rust+: сообщение обрезано");
            int start = Take((int)length);
            return new ProtoReader(data, start, pos);
        }

        public string Text() { ProtoReader slice = Message(); return Utf8.GetString(data, slice.pos, slice.end - slice.pos); }

        public byte[] Bytes()
        {
            ProtoReader slice = Message();
            byte[] bytes = new byte[slice.end - slice.pos];
            Array.Copy(data, slice.pos, bytes, 0, bytes.Length);
            return bytes;
        }

        public void Skip(int wire)
        {
            switch (wire)
            {
                case 0: Varint(); break;
                case 1: Take(8); break;
                case 2: Message(); break;
                case 5: Take(4); break;
                default: throw new InvalidDataException("Rust+: неизвестный тип поля " + wire);
            }
        }
    }
}
