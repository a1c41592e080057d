/*
 * Runs one background engine per user and session that scans on a timer and takes commands over a
 * named pipe, and holds the client side used to talk to it. Main takes a mutex named after the
 * user SID and session, starts EngineServer's listener thread, then calls core.Scan under
 * core.Gate until Stopping is set. EngineServer serves one connection at a time, checks the
 * caller's identity, runs the command under the same Gate lock and replies with a snapshot. Both
 * directions frame strict UTF-8 JSON behind a 4-byte length. A launch with --shutdown or
 * --prepare-update acts as a client that sends that command and waits for the running engine to
 * release its mutex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace JalteTec.Engine
{
    public static class EngineTransport
    {
        /// <summary>
        /// Returns true only if every check passes. Any exception, such as GetProcessById failing
        /// for a PID that has exited, gives false, and the handle is closed on every path.
        /// </summary>
        public static bool CanManageForCurrentUser(int pid, long started, string path)
        {
            // The handle is opened with Native.Query only, and every check runs against this same
            // handle. The start-time comparison makes sure the PID has not been reused by another
            // process.
            IntPtr limited = Native.OpenProcess(Native.Query, false, pid);
            // A zero handle means the process could not be opened, so it counts as not manageable.
            if (limited == IntPtr.Zero) return false;
            try
            {
                using (var p = Process.GetProcessById(pid))
                using (var current = Process.GetCurrentProcess())
                using (var identity = WindowsIdentity.GetCurrent())
                    return p.SessionId == current.SessionId && Native.Started(limited) == started
                        && EngineCore.SamePath(Native.Path(limited), path)
                        && Native.Owned(limited, identity.User.Value) && Native.NotCritical(limited)
                        && !Native.Excluded(p.ProcessName, path);
            }
            catch { return false; }
            finally { Native.CloseHandle(limited); }
        }

        /// <summary>
        /// Writes no BOM and throws on invalid bytes rather than replacing them.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Used both as the mutex suffix and as the pipe name, so each user and session gets its
        /// own engine: SID X in session 2 gives JalteTec.Engine.X.2.
        /// </summary>
        public static string DefaultNamespace
        {
            get
            {
                return "JalteTec.Engine." + WindowsIdentity.GetCurrent().User.Value +
                    "." + Process.GetCurrentProcess().SessionId;
            }
        }

        /// <summary>
        /// A frame is the payload length from BitConverter (native byte order) followed by the
        /// bytes. Payloads over 2097152 bytes are refused before anything is written, so the peer
        /// never sees a partial frame.
        /// </summary>
        internal static void Write(Stream stream, string value)
        {
            var bytes = Utf8.GetBytes(value);
            if (bytes.Length > 2097152) throw new InvalidDataException("IPC reply too large");
            var length = BitConverter.GetBytes(bytes.Length);
            stream.Write(length, 0, 4); stream.Write(bytes, 0, bytes.Length); stream.Flush();
        }

        /// <summary>
        /// Loops because a pipe Read may return fewer bytes than asked. A return of 0 means the
        /// peer closed mid-frame.
        /// </summary>
        private static void ReadExact(Stream stream, byte[] data)
        {
            int offset = 0;
            while (offset < data.Length)
            {
                int read = stream.Read(data, offset, data.Length - offset);
                if (read <= 0) throw new EndOfStreamException();
                offset += read;
            }
        }

        /// <summary>
        /// The caller's limit caps the allocation: the server passes 65536 for requests and the
        /// client 2097152 for replies. A zero or negative length from a corrupt header is rejected
        /// too.
        /// </summary>
        internal static string Read(Stream stream, int limit)
        {
            var length = new byte[4]; ReadExact(stream, length);
            int value = BitConverter.ToInt32(length, 0);
            if (value <= 0 || value > limit) throw new InvalidDataException("IPC packet limit");
            var data = new byte[value]; ReadExact(stream, data);
            return Utf8.GetString(data);
        }

        /// <summary>
        /// Does one exchange: connect, send one request, read one reply, with the timeout held to
        /// 100–15000 ms. Identification level lets the server read the client's identity without
        /// acting as it.
        /// </summary>
        public static Reply Call(string pipeName, Request request, int timeoutMs)
        {
            if (timeoutMs < 100 || timeoutMs > 15000) throw new ArgumentOutOfRangeException("timeoutMs");
            using (var pipe = new NamedPipeClientStream(".", pipeName,
                PipeDirection.InOut, PipeOptions.Asynchronous,
                TokenImpersonationLevel.Identification))
            {
                pipe.Connect(timeoutMs);
                // A stalled exchange is cut off by closing the pipe after the timeout.
                using (var cancel = new Timer(_ =>
                    { try { pipe.Dispose(); } catch { } }, null, timeoutMs, Timeout.Infinite))
                {
                    var json = new JavaScriptSerializer
                    {
                        MaxJsonLength = 2097152, RecursionLimit = 32
                    };
                    Write(pipe, json.Serialize(request));
                    // If the timer has disposed the pipe, this read fails with an exception
                    // instead of hanging.
                    return json.Deserialize<Reply>(Read(pipe, 2097152));
                }
            }
        }

        /// <summary>
        /// Runs Call as a task with a fixed 3000 ms timeout, and exceptions surface through the
        /// returned task.
        /// </summary>
        public static Task<Reply> CallAsync(string pipeName, Request request)
        {
            return Task.Factory.StartNew(() =>
                Call(pipeName, request, 3000));
        }
    }

    /// <summary>
    /// Stopping and Quiescing are volatile because Main's scan loop reads them from another thread.
    /// Wake cuts that loop's wait short after a command changes state.
    /// </summary>
    internal sealed class EngineServer : IDisposable
    {
        private readonly EngineCore core;
        private readonly string pipeName;
        internal volatile bool Stopping;
        internal volatile bool Quiescing;
        /// <summary>
        /// Kept so Dispose can close a pipe blocked in WaitForConnection and let Serve exit.
        /// </summary>
        private NamedPipeServerStream listening;
        private Thread server;
        internal readonly AutoResetEvent Wake = new AutoResetEvent(false);
        /// <summary>
        /// Each snapshot request pushes this 8 seconds ahead, and until then Main waits 2000 ms
        /// between scans.
        /// </summary>
        internal DateTime UiUntil = DateTime.MinValue;

        internal EngineServer(EngineCore core, string pipe)
        {
            this.core = core;
            pipeName = pipe;
        }

        internal void Start()
        {
            server = new Thread(Serve) { IsBackground = true, Name = "Prime engine IPC" };
            server.Start();
        }

        /// <summary>
        /// Each pass builds a fresh pipe allowing one instance, so clients are served strictly in
        /// turn. Errors stay within the connection: IO errors back off 250 ms, others are stored in
        /// LastError and back off 1000 ms, unless stopping.
        /// </summary>
        private void Serve()
        {
            while (!Stopping)
            {
                try
                {
                    var security = new PipeSecurity();
                    // Do not inherit ACEs; grant access only to the engine's user SID.
                    security.SetAccessRuleProtection(true, false);
                    security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(core.Sid),
                        PipeAccessRights.FullControl, AccessControlType.Allow));
                    using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security))
                    {
                        listening = pipe;
                        pipe.WaitForConnection();
                        bool sameUser = false;
                        // Impersonates the client on this thread to compare its SID with core.Sid.
                        // A caller of another user gets no reply, because continue disposes the
                        // pipe.
                        pipe.RunAsClient(() =>
                        {
                            using (var client = WindowsIdentity.GetCurrent(true))
                                sameUser = client != null && client.User != null && client.User.Value == core.Sid;
                        });
                        if (!sameUser) continue;
                        // Do not block scanning while a client leaves its request unread.
                        // The cancellation is intentionally bounded.
                        using (var cancel = new Timer(_ =>
                            { try { pipe.Dispose(); } catch { } }, null, 5000, Timeout.Infinite))
                        {
                        var json = new JavaScriptSerializer
                        {
                            MaxJsonLength = 2097152, RecursionLimit = 32
                        };
                        bool shutdown = false;
                        List<ProfileTarget> profileReceipts = null;
                        Reply reply;
                        try
                        {
                            var request = json.Deserialize<Request>(EngineTransport.Read(pipe, 65536));
                            if (request == null) throw new InvalidDataException("Empty request");
                            // Commands take the same lock as Scan, so a command never interleaves
                            // with a scan pass.
                            lock (core.Gate)
                            {
                            switch (request.Command)
                            {
                                case "snapshot":
                                    UiUntil = DateTime.UtcNow.AddSeconds(8); Wake.Set(); break;
                                case "status": break;
                                case "upsert": core.Upsert(request.Rule); Wake.Set(); break;
                                case "delete": core.Delete(request.Path); Wake.Set(); break;
                                case "pause": core.Pause(request.Paused); Wake.Set(); break;
                                case "profile-capture":
                                    profileReceipts = core.CaptureProfile(request.Processes);
                                    Wake.Set(); break;
                                case "profile-restore":
                                    core.RestoreProfile(request.LeaseIds); Wake.Set(); break;
                                case "shutdown":
                                case "prepare-update":
                                    // Pause first; scanning stops once Quiescing is set.
                                    bool previouslyPaused = core.State.Paused;
                                    core.Pause(true);
                                    // Leases left after pausing turn the command into an error
                                    // reply, and the engine stays paused and running.
                                    if (core.State.Leases.Count > 0)
                                        throw new IOException("Есть невосстановленные настройки; движок остаётся в паузе.");
                                    // prepare-update saves the user's earlier paused flag instead
                                    // of the forced pause, while shutdown keeps the pause.
                                    if (request.Command == "prepare-update")
                                    {
                                        core.State.Paused = previouslyPaused; core.Persist();
                                    }
                                    // Set only after the save, so a failed save leaves the
                                    // engine running and scanning.
                                    Quiescing = true;
                                    shutdown = true; break;
                                default: throw new ArgumentException("Неизвестная команда движка.");
                            }
                            // Copies the rule and history lists into the snapshot, so the reply,
                            // serialized after the lock is released, does not share State's lists.
                            if (core.Current != null) { core.Current.Paused = core.State.Paused; core.Current.Rules = new List<Rule>(core.State.Rules); core.Current.History = new List<HistoryItem>(core.State.History); core.Current.Error = core.LastError; }
                            reply = new Reply { Ok = true, Snapshot = core.Current,
                                ProfileReceipts = profileReceipts };
                            }
                        }
                        catch (Exception ex) { reply = new Reply { Ok = false, Error = ex.Message }; }
                        // Written outside the Gate lock. WaitForPipeDrain holds the connection
                        // until the client has read the reply.
                        try { EngineTransport.Write(pipe, json.Serialize(reply)); pipe.WaitForPipeDrain(); }
                        finally
                        {
                            // Set in finally, so an accepted shutdown ends both loops even if the
                            // reply cannot be delivered.
                            if (shutdown && reply.Ok) { Stopping = true; Wake.Set(); }
                        }
                        }
                    }
                }
                catch (ObjectDisposedException) { }
                catch (IOException) { if (!Stopping) Thread.Sleep(250); }
                catch (Exception ex) { core.LastError = "IPC: " + ex.Message; if (!Stopping) Thread.Sleep(1000); }
            }
            listening = null;
        }

        /// <summary>
        /// The order matters. Stopping is set and the scan loop woken, then the listening pipe is
        /// closed to end a blocked wait. Join waits up to 1500 ms, and is skipped if Dispose runs
        /// on the server thread itself.
        /// </summary>
        public void Dispose()
        {
            Stopping = true;
            Wake.Set();
            try { if (listening != null) listening.Dispose(); } catch { }
            if (server != null && server != Thread.CurrentThread) server.Join(1500);
            Wake.Dispose();
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Exit codes: 0 for done or nothing to do, 1 for an error logged to engine-error.log, 2
        /// for a failed control request or leases left behind, and 3 for bad arguments.
        /// </summary>
        private static int Main(string[] args)
        {
            string dir = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "JalteTec", "engine");
            string mutexName = EngineTransport.DefaultNamespace;
            string control = null;
            // A leading --shutdown or --prepare-update becomes the command name without the
            // dashes, and the remaining arguments are parsed as usual.
            if (args.Length > 0 && (args[0] == "--prepare-update" || args[0] == "--shutdown")) { control = args[0].Substring(2); args = args.Skip(1).ToArray(); }
            // Only a folder named engine-test- plus 32 lowercase hex characters is accepted. The
            // names gain 16 hex characters from the first 8 bytes of the SHA-256 of the lowercased
            // path, so test engines collide neither with the real one nor with each other.
            if (args.Length == 2 && args[0] == "--test-root")
            {
                dir = Path.GetFullPath(args[1]);
                if (!Regex.IsMatch(Path.GetFileName(dir), "^engine-test-[a-f0-9]{32}$"))
                    return 3;
                using (var cryptography = SHA256.Create())
                    mutexName += ".Test." + string.Concat(cryptography.ComputeHash(Encoding.UTF8.GetBytes(dir.ToLowerInvariant()))
                        .Take(8).Select(b => b.ToString("x2")));
            }
            else if (args.Length != 0) return 3;
            if (control != null)
            {
                try
                {
                    // Do not acknowledge until the running engine has released its mutex.
                    using (var busy = Mutex.OpenExisting(@"Local\" + mutexName))
                    {
                        // With no mutex there is no engine, and opening it throws, which returns
                        // 0. Once the command is accepted, WaitOne succeeds only after the engine
                        // releases the mutex on exit. An abandoned mutex means the engine died
                        // holding it, which also counts as done.
                        var reply = EngineTransport.Call(mutexName, new Request { Command = control }, 10000);
                        if (!reply.Ok) return 2;
                        if (!busy.WaitOne(10000)) return 2;
                        busy.ReleaseMutex(); return 0;
                    }
                }
                catch (WaitHandleCannotBeOpenedException) { return 0; }
                catch (AbandonedMutexException) { return 0; }
                catch { return 2; }
            }
            bool createdNew;
            using (var mutex = new Mutex(true, @"Local\" + mutexName, out createdNew))
            {
                // A name that already exists means another engine runs here, so this one exits
                // with 0 and owns nothing.
                if (!createdNew) return 0;
                try
                {
                    // Lowering the priority is best effort only.
                    try { using (var process = Process.GetCurrentProcess()) process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
                    // The second argument is passed only in --test-root mode.
                    var core = new EngineCore(dir, args.Length == 2 ? "EngineFixtureGame" : null);
                    using (var server = new EngineServer(core, mutexName))
                    {
                        server.Start();
                        try
                        {
                            while (!server.Stopping)
                            {
                                // Scans stop once Quiescing is set, but the loop runs until
                                // Stopping. A scan failure is stored in LastError and does not end
                                // the loop.
                                lock (core.Gate) if (!server.Quiescing) try { core.Scan(); }
                                    catch (Exception ex) { core.LastError = "Сканирование: " + ex.Message; }
                                // Waits 2000 ms in the snapshot window, 3000 ms while any rule's
                                // mode is not off or profile targets exist, and 10000 ms
                                // otherwise. Wake.Set from a command ends the wait early.
                                int wait = DateTime.UtcNow < server.UiUntil ? 2000
                                    : core.State.Rules.Any(r => r.Mode != "off") || core.State.ProfileTargets.Count > 0 ? 3000 : 10000;
                                server.Wake.WaitOne(wait);
                            }
                        }
                        finally { lock (core.Gate) core.RestoreAll(); }
                    }
                    // A nonzero count means RestoreAll left leases behind, and code 2 reports it.
                    return core.State.Leases.Count == 0 ? 0 : 2;
                }
                catch (Exception ex)
                {
                    // Appends one UTC-stamped line per fatal error, and failures while logging are
                    // swallowed.
                    try { Directory.CreateDirectory(dir); File.AppendAllText(Path.Combine(dir, "engine-error.log"), DateTime.UtcNow.ToString("o") + " " + ex.GetType().Name + ": " + ex.Message + Environment.NewLine); } catch { }
                    return 1;
                }
                finally { try { mutex.ReleaseMutex(); } catch { } }
            }
        }
    }
}
