/*
 * Keeps one WebSocket session to a Rust+ server open on two background threads: Run connects,
 * receives and reconnects with backoff, while SendLoop drains two request queues under a
 * token-bucket rate limit. Send gives each request a sequence number and queues it. SendLoop
 * encodes and sends it and records a deadline in pending. ReceiveLoop clears that entry when a
 * response with the same number arrives, and CheckTimeouts expires it otherwise. Connection
 * changes, responses, broadcasts and failures all become RpEvents in one concurrent queue, which
 * callers poll after calling Start.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace JalteTec.RustPlus
{
    /// <summary>Сеанс Rust+ с непрерывным приёмом событий.</summary>
    public sealed class CompanionRustClient : IDisposable
    {
        private readonly Guid serverId;
        private readonly string authToken;
        /// <summary>
        /// PlayerId and PlayerToken are not used at the handshake; they are passed to Encode
        /// together with each request's sequence number.
        /// </summary>
        private readonly ulong PlayerId;
        private readonly int PlayerToken;
        /// <summary>
        /// The current socket and its cancellation source are replaced by ConnectOnce and cleared
        /// by CloseSocket, and are read and written as a pair under wsLock.
        /// </summary>
        private ClientWebSocket ws;
        private CancellationTokenSource cts;
        private Thread worker;
        private Thread sender;
        /// <summary>
        /// Set only by Stop and polled by every loop and wait, which is why all waits here run in
        /// short slices.
        /// </summary>
        private volatile bool stopping;
        private volatile bool connected;
        private DateTime connectedAt = DateTime.MinValue;
        /// <summary>
        /// The last issued sequence number, advanced with Interlocked so Send can be called from
        /// any thread.
        /// </summary>
        private int seq;

        /// <summary>
        /// Filled by both background threads and drained by the caller through TryDequeue or
        /// DrainEvents.
        /// </summary>
        private readonly ConcurrentQueue<RpEvent> events = new ConcurrentQueue<RpEvent>();
        private readonly BlockingCollection<KeyValuePair<uint, RpRequest>> sendQueue = new BlockingCollection<KeyValuePair<uint, RpRequest>>(new ConcurrentQueue<KeyValuePair<uint, RpRequest>>());
        private readonly BlockingCollection<KeyValuePair<uint, RpRequest>> priorityQueue = new BlockingCollection<KeyValuePair<uint, RpRequest>>(new ConcurrentQueue<KeyValuePair<uint, RpRequest>>());
        /// <summary>
        /// Maps sequence number to the UTC deadline of a request that was written to the socket and
        /// is still unanswered.
        /// </summary>
        private readonly ConcurrentDictionary<uint, DateTime> pending = new ConcurrentDictionary<uint, DateTime>();
        private readonly object wsLock = new object();

        // Бюджет запросов Rust+: пик до 24 запросов и постоянно 2,7/с.
        // 4 токена держим в резерве для приоритетных запросов —
        // фоновый опрос его не съедает, приоритетные отправляются без резерва.
        private const double TokenMax = 24;
        private const double TokenRate = 2.7;
        private const double BackgroundReserve = 4;
        /// <summary>
        /// tokens and tokensAt are only touched by the send thread through WaitForTokens, so they
        /// need no lock.
        /// </summary>
        private double tokens = TokenMax;
        private DateTime tokensAt = DateTime.UtcNow;

        /// <summary>
        /// Applies only to GetMap requests, and only when it is larger than RequestTimeoutMs.
        /// </summary>
        public int MapTimeoutMs = 60000;
        /// <summary>Адрес сокетов Rust+ до ID сервера; по умолчанию прокси Facepunch.</summary>
        public string ServerBase = "wss://companion-rust.facepunch.com/socket/";

        public bool UseFacepunchProxy { get { return true; } }
        public bool AutoReconnect = true;
        /// <summary>
        /// Also bounds how long SendLoop waits for a connection before failing a queued request.
        /// </summary>
        public int RequestTimeoutMs = 15000;
        /// <summary>
        /// Bounds both the handshake and each single send.
        /// </summary>
        public int ConnectTimeoutMs = 10000;
        public bool IsConnected { get { return connected; } }
        public bool IsRunning { get { return worker != null && !stopping; } }
        /// <summary>
        /// Counts requests not yet taken by the send thread; a background request held back by
        /// SendLoop is not included.
        /// </summary>
        public int QueueLength { get { return sendQueue.Count + priorityQueue.Count; } }
        public DateTime ConnectedAt { get { return connectedAt; } }
        /// <summary>
        /// The server GUID is appended in "D" format, hyphenated and without braces.
        /// </summary>
        public string Address { get { return ServerBase + serverId.ToString("D"); } }

        public CompanionRustClient(Guid serverId, string authToken, ulong playerId, int playerToken)
        {
            if (serverId == Guid.Empty)
                throw new ArgumentException("Требуется ID сервера Rust+", "serverId");
            if (string.IsNullOrWhiteSpace(authToken))
                throw new ArgumentException("Требуется вход в Rust+ через Steam", "authToken");
            this.serverId = serverId;
            this.authToken = authToken;
            this.PlayerId = playerId;
            this.PlayerToken = playerToken;
        }

        public void Start()
        {
            // worker is never reset, so Start has an effect only once per instance, including
            // after Stop.
            if (worker != null) return;
            stopping = false;
            worker = new Thread(Run);
            worker.IsBackground = true;
            worker.Name = "RustPlus";
            worker.Start();
            sender = new Thread(SendLoop);
            sender.IsBackground = true;
            sender.Name = "RustPlusSend";
            sender.Start();
        }

        public void Stop()
        {
            // stopping is set first so the loops exit, then the cancel aborts a receive or send in
            // progress, and completing the queues makes later Send calls report an Error event.
            stopping = true;
            AutoReconnect = false;
            try { if (cts != null) cts.Cancel(); } catch { }
            CloseSocket();
            try { sendQueue.CompleteAdding(); } catch { }
            try { priorityQueue.CompleteAdding(); } catch { }
            connected = false;
        }

        public void Dispose() { Stop(); }

        public bool TryDequeue(out RpEvent e) { return events.TryDequeue(out e); }
        /// <summary>Забрать до max событий за проход, чтобы лента оставалась отзывчивой.</summary>
        public RpEvent[] DrainEvents(int max)
        {
            // Returns an empty array when max is zero or negative or no events are waiting.
            List<RpEvent> list = new List<RpEvent>();
            RpEvent e;
            while (list.Count < max && events.TryDequeue(out e)) list.Add(e);
            return list.ToArray();
        }

        /// <summary>Ставит запрос в очередь без ожидания и возвращает его номер.</summary>
        public uint Send(RpRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            // The int counter is reinterpreted as uint, and zero is skipped after wraparound
            // because events with sequence 0 belong to the connection, not to a request.
            uint s = (uint)Interlocked.Increment(ref seq);
            if (s == 0) s = (uint)Interlocked.Increment(ref seq);
            try
            {
                (IsPriority(request.Kind) ? priorityQueue : sendQueue).Add(new KeyValuePair<uint, RpRequest>(s, request));
            }
            catch (InvalidOperationException) { Push(RpEventKind.Error, "Соединение Rust+ закрыто", s); }
            return s;
        }

        // Действия игрока — ответ нужен немедленно, без ожидания
        // вместе с фоновым опросом.
        public static bool IsPriority(RpRequestKind k)
        {
            // Player actions and camera control go to the priority lane; every other kind is
            // treated as background polling.
            return k == RpRequestKind.SendTeamMessage || k == RpRequestKind.SetEntityValue
                || k == RpRequestKind.PromoteToLeader || k == RpRequestKind.SendClanMessage
                || k == RpRequestKind.CameraSubscribe || k == RpRequestKind.CameraUnsubscribe
                || k == RpRequestKind.CameraInput;
        }

        private void Push(RpEventKind kind, string text, uint seq)
        {
            RpEvent e = new RpEvent();
            e.Kind = kind;
            e.Text = text ?? string.Empty;
            e.Seq = seq;
            events.Enqueue(e);
        }

        private void Run()
        {
            int attempt = 0;
            while (!stopping)
            {
                // Counts attempts since the last long-lived connection and drives the backoff
                // delay below.
                attempt++;
                {
                    // The Connecting event carries the attempt number and the address being
                    // dialled.
                    RpEvent connectAttempt = new RpEvent();
                    connectAttempt.Kind = RpEventKind.Connecting;
                    connectAttempt.Attempt = attempt;
                    connectAttempt.Text = Address;
                    events.Enqueue(connectAttempt);
                }

                string reason = string.Empty;
                // Remains MinValue if the handshake failed, which selects the handshake-specific
                // description below.
                DateTime openedAt = DateTime.MinValue;
                try
                {
                    ConnectOnce();
                    connected = true;
                    connectedAt = DateTime.Now;
                    openedAt = connectedAt;
                    Push(RpEventKind.Open, Address, 0);
                    // ReceiveLoop returns only when the connection ends, with the text used as the
                    // close reason.
                    reason = ReceiveLoop();
                }
                catch (Exception ex)
                {
                    reason = openedAt == DateTime.MinValue ? DescribeHandshake(ex) : Describe(ex);
                }

                // A connection that stayed open for 30 seconds or more restarts the backoff at the
                // first step.
                if (openedAt != DateTime.MinValue && (DateTime.Now - openedAt).TotalSeconds >= 30) attempt = 0;
                connected = false;
                CloseSocket();
                // Keys are copied first, and TryRemove decides the winner, so a request that
                // CheckTimeouts or a response removes at the same moment is reported at most once.
                foreach (uint key in new List<uint>(pending.Keys))
                {
                    DateTime d;
                    if (pending.TryRemove(key, out d)) Push(RpEventKind.RequestFailed, "Соединение прервано", key);
                }
                // An intentional stop ends the loop without a Closed event.
                if (stopping) break;
                Push(RpEventKind.Closed, reason, 0);
                // An expired login or an unknown server cannot be cured by retrying, so
                // reconnection stops for these two reasons.
                if (!AutoReconnect || reason == "rustplus_auth_expired" || reason == "rustplus_server_unknown") break;
                // The delay doubles per attempt: attempt 1 gives 2 << 1 = 4 s, then 8, 16 and 32
                // s, and from attempt 5 onward 2 << 5 = 64 is capped to 60 s.
                int delay = Math.Min(60, 2 << Math.Min(attempt, 5)) * 1000;
                // Sleeping in 250 ms slices lets Stop interrupt the wait; 4000 ms is 16 slices.
                for (int w = 0; w < delay / 250; w++) { if (stopping) break; Thread.Sleep(250); }
            }
            connected = false;
        }

        /// <summary>Ошибка рукопожатия WebSocket (принятие) говорит прямо:
        /// 403 — вход истёк, 404 — сервер не опознан.</summary>
        private static string DescribeHandshake(Exception error)
        {
            // The HTTP status may sit on any exception in the inner chain, so every level is
            // checked in turn.
            for (Exception ex = error; ex != null; ex = ex.InnerException)
            {
                WebException web = ex as WebException;
                HttpWebResponse response = web == null ? null : web.Response as HttpWebResponse;
                if (response != null)
                {
                    switch ((int)response.StatusCode)
                    {
                        case 404: return "rustplus_server_unknown";
                        case 403: return "rustplus_auth_expired";
                    }
                    // Any other status is reported with its number.
                    return "Facepunch HTTP " + ((int)response.StatusCode).ToString();
                }
                if (ex is WebSocketException)
                {
                    // The regex word boundaries make 403 or 404 match only as a whole number in
                    // the message, not inside a longer one.
                    if (Regex.IsMatch(ex.Message, @"\b403\b")) return "rustplus_auth_expired";
                    if (Regex.IsMatch(ex.Message, @"\b404\b")) return "rustplus_server_unknown";
                }
                if (ex is TimeoutException) return "Facepunch не ответил вовремя";
            }
            return "Не удалось подключиться к Facepunch";
        }

        private static string Describe(Exception ex)
        {
            Exception inner = ex;
            // Wrapper exceptions are peeled off so the message comes from the underlying cause.
            while ((inner is AggregateException || inner is WebSocketException) && inner.InnerException != null)
                inner = inner.InnerException;
            string text = inner.Message;
            if (inner is TimeoutException) text = "сервер не ответил вовремя";
            return text;
        }

        private ClientWebSocket CreateSocket()
        {
            ClientWebSocket s = new ClientWebSocket();
            // Подпротокол rustplus.auth.v1, за ним токен в виде base64url.
            s.Options.AddSubProtocol("rustplus.auth.v1");
            // The token is encoded as base64url: padding removed, '+' and '/' replaced, so it is
            // valid as a subprotocol name.
            string encodedToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(authToken))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            s.Options.AddSubProtocol(encodedToken);
            return s;
        }

        private void ConnectOnce()
        {
            ClientWebSocket next = CreateSocket();
            // Keep-alive pings every 20 seconds hold an idle connection open.
            next.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            CancellationTokenSource newCts = new CancellationTokenSource();
            // The socket is published before connecting, so Stop can cancel and close a handshake
            // still in progress.
            lock (wsLock)
            {
                ws = next;
                cts = newCts;
            }

            Task connect = next.ConnectAsync(new Uri(Address), newCts.Token);
            // On timeout the connect is cancelled and TimeoutException is thrown, which
            // DescribeHandshake reports as no reply in time.
            if (!connect.Wait(ConnectTimeoutMs))
            {
                try { newCts.Cancel(); } catch { }
                throw new TimeoutException("Rust+: сервер не ответил за " + (ConnectTimeoutMs / 1000).ToString() + " с");
            }
            if (connect.IsFaulted && connect.Exception != null) throw connect.Exception;
            if (next.State != WebSocketState.Open)
                throw new IOException("Rust+: соединение не открылось (" + next.State.ToString() + ")");
        }

        private string ReceiveLoop()
        {
            // Frames arrive into a fixed 64 KB buffer and are collected in message until
            // EndOfMessage.
            byte[] chunk = new byte[64 * 1024];
            MemoryStream message = new MemoryStream();
            while (!stopping)
            {
                ClientWebSocket socket;
                CancellationTokenSource tokenSource;
                // The pair is read fresh each pass, because CloseSocket may null it from another
                // thread.
                lock (wsLock) { socket = ws; tokenSource = cts; }
                if (socket == null) return "закрыто";

                Task<WebSocketReceiveResult> receive = socket.ReceiveAsync(new ArraySegment<byte>(chunk), tokenSource.Token);
                // Waiting in one-second slices lets request deadlines expire and Stop be noticed
                // while the server is silent.
                while (!receive.Wait(1000))
                {
                    CheckTimeouts();
                    if (stopping) return "остановлено";
                }
                if (receive.IsFaulted) throw receive.Exception;
                WebSocketReceiveResult result = receive.Result;
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    string why = result.CloseStatusDescription;
                    if (string.IsNullOrEmpty(why)) why = "сервер закрыл соединение";
                    return why;
                }
                message.Write(chunk, 0, result.Count);
                // A message over 32 MB ends the connection with an exception instead of growing
                // without bound.
                if (message.Length > 32 * 1024 * 1024) throw new IOException("Rust+: слишком большое сообщение");

                if (result.EndOfMessage)
                {
                    byte[] data = message.ToArray();
                    // The stream is reset and reused for the next message.
                    message.SetLength(0);
                    RpMessage decoded;
                    // A message that fails to decode is reported and skipped; the connection stays
                    // open.
                    try { decoded = RpMessage.Decode(data); }
                    catch (Exception ex) { Push(RpEventKind.Error, "Rust+: не разобрал сообщение сервера: " + ex.Message, 0); continue; }

                    RpEvent e = new RpEvent();
                    e.Message = decoded;
                    // A message carrying a Response is matched to its request by Seq, and anything
                    // else is a broadcast with Seq 0.
                    if (decoded.Response != null)
                    {
                        e.Kind = RpEventKind.Response;
                        e.Seq = decoded.Response.Seq;
                        DateTime dummy;
                        pending.TryRemove(e.Seq, out dummy);
                    }
                    else e.Kind = RpEventKind.Broadcast;
                    events.Enqueue(e);
                    // Deadlines are also checked after each message, since a busy stream may never
                    // let the one-second wait expire.
                    CheckTimeouts();
                }
            }
            return "остановлено";
        }

        private void CheckTimeouts()
        {
            if (pending.IsEmpty) return;
            DateTime now = DateTime.UtcNow;
            foreach (KeyValuePair<uint, DateTime> p in pending)
            {
                // A deadline equal to now has not yet expired.
                if (now <= p.Value) continue;
                DateTime dummy;
                // TryRemove ensures a response arriving at the same moment and this timeout do not
                // both report the request.
                if (pending.TryRemove(p.Key, out dummy)) Push(RpEventKind.RequestFailed, "Сервер не ответил на запрос", p.Key);
            }
        }

        private void SendLoop()
        {
            // The lane index returned by TryTakeFromAny is the array position, so 0 means priority
            // and 1 background.
            BlockingCollection<KeyValuePair<uint, RpRequest>>[] lanes = new BlockingCollection<KeyValuePair<uint, RpRequest>>[] { priorityQueue, sendQueue };
            try
            {
                KeyValuePair<uint, RpRequest>? held = null;
                while (!stopping)
                {
                    KeyValuePair<uint, RpRequest> item;
                    // Lane index 0 is the priority queue because it comes first in the array; the
                    // 250 ms timeout lets the loop notice stopping. A background request that gave
                    // way to a player action is held and taken up again once no player action waits.
                    int lane = held == null ? BlockingCollection<KeyValuePair<uint, RpRequest>>.TryTakeFromAny(lanes, out item, 250) : priorityQueue.TryTake(out item) ? 0 : 1;
                    // No player action was waiting, so the held background request is taken up
                    // again.
                    if (lane == 1 && held != null) { item = held.Value; held = null; }
                    // -1 means the 250 ms wait found nothing, and the loop checks stopping again.
                    if (lane < 0) continue;
                    if (stopping) break;
                    // A request taken while disconnected waits up to RequestTimeoutMs for Run to
                    // reconnect.
                    DateTime waitUntil = DateTime.UtcNow.AddMilliseconds(RequestTimeoutMs);
                    while (!connected && !stopping && DateTime.UtcNow < waitUntil) Thread.Sleep(100);
                    if (!connected) { Push(RpEventKind.RequestFailed, "Нет соединения с сервером Rust+", item.Key); continue; }

                    // The priority lane may spend the whole bucket, while background requests must
                    // leave BackgroundReserve tokens untouched, so player actions never wait
                    // behind polling: a background request still waiting gives way to them.
                    if (!WaitForTokens(item.Value.Cost, lane == 0 ? 0 : BackgroundReserve)) { held = item; continue; }

                    // The sequence number is encoded into the request so its response can be
                    // matched in ReceiveLoop.
                    byte[] bytes = item.Value.Encode(item.Key, PlayerId, PlayerToken);
                    int timeoutMs = item.Value.Kind == RpRequestKind.GetMap ? Math.Max(RequestTimeoutMs, MapTimeoutMs) : RequestTimeoutMs;
                    // The deadline is recorded before sending, so a response arriving quickly
                    // still finds and clears its entry.
                    pending[item.Key] = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                    try
                    {
                        ClientWebSocket socket;
                        CancellationTokenSource tokenSource;
                        lock (wsLock) { socket = ws; tokenSource = cts; }
                        if (socket == null) throw new IOException("нет соединения");
                        Task send = socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, true, tokenSource.Token);
                        // A send that does not finish within ConnectTimeoutMs fails the request,
                        // and the socket is then closed so Run reconnects.
                        if (!send.Wait(ConnectTimeoutMs)) throw new TimeoutException("отправка не завершилась");
                        if (send.IsFaulted && send.Exception != null) throw send.Exception;
                    }
                    catch (Exception ex)
                    {
                        DateTime dummy;
                        // A request that was never sent leaves pending and fails immediately
                        // instead of waiting for its deadline.
                        pending.TryRemove(item.Key, out dummy);
                        Push(RpEventKind.RequestFailed, "Не отправилось: " + Describe(ex), item.Key);
                        if (ex is TimeoutException) CloseSocket();
                    }
                }
            }
            catch (InvalidOperationException) { }
            catch (ArgumentException) { }
        }

        /// <summary>Ждёт, пока накопится бюджет команды; false — фоновый запрос уступил действию игрока.</summary>
        private bool WaitForTokens(double cost, double reserve)
        {
            while (!stopping)
            {
                DateTime now = DateTime.UtcNow;
                // Tokens refill by elapsed time at TokenRate, capped at TokenMax; 0.5 s elapsed
                // adds 1.35 tokens.
                tokens = Math.Min(TokenMax, tokens + (now - tokensAt).TotalSeconds * TokenRate);
                tokensAt = now;
                // A background request with cost 1 needs at least 5 tokens, so 4 always stay for
                // player actions.
                if (tokens >= cost + reserve) { tokens -= cost; return true; }
                // Only a background request gives way, and only while a player action is queued.
                if (reserve > 0 && priorityQueue.Count > 0) return false;
                // Sleeps just long enough for the missing tokens at TokenRate, kept between 20 ms
                // and 1 s so Stop is noticed and short waits do not spin; e.g. missing 1 token
                // sleeps ceil(1 / 2.7 * 1000) = 371 ms. A background request sleeps at most 50 ms
                // at a time, so a player action queued meanwhile is noticed within that.
                int sleep = (int)Math.Ceiling((cost + reserve - tokens) / TokenRate * 1000);
                Thread.Sleep(Math.Max(20, Math.Min(sleep, reserve > 0 ? 50 : 1000)));
            }
            return true;
        }

        private void CloseSocket()
        {
            ClientWebSocket s;
            // Taking the socket and setting ws to null under the lock means only one caller closes
            // a given socket.
            lock (wsLock) { s = ws; ws = null; }
            if (s == null) return;
            try
            {
                // A polite close is attempted for up to one second, then Abort ends the socket
                // regardless of the reply.
                if (s.State == WebSocketState.Open)
                    s.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).Wait(1000);
            }
            catch { }
            try { s.Abort(); } catch { }
            try { s.Dispose(); } catch { }
        }
    }
}
