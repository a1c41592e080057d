using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace JalteTec.Engine {
    /// <summary>Shared IPC contract for the elevated engine and the unprivileged UI.</summary>
    public static class EngineTransport {
        /// <summary>
        /// Strict decoder with no byte-order mark, so a request with invalid UTF-8 throws instead
        /// of being silently repaired.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>Proves that the current UI token owns a live process launched as that user.</summary>
        public static bool CanManageForCurrentUser(int pid, long started, string path) {
            // Requests only limited query access (0x1000); failing to open the process means it
            // cannot be managed, so the check fails early.
            IntPtr process = Native.OpenProcess(0x1000u, false, pid);
            if(process == IntPtr.Zero) return false;
            try {
                using(Process found = Process.GetProcessById(pid))
                using(Process self = Process.GetCurrentProcess())
                using(WindowsIdentity current = WindowsIdentity.GetCurrent()) {
                    // Every condition must hold: same session, matching start time so a reused pid
                    // is rejected, same image path, owned by the caller's SID, not critical and
                    // not excluded. Any exception counts as "cannot manage".
                    return found.SessionId == self.SessionId && Native.Started(process) == started
                        && EngineCore.SamePath(Native.Path(process), path) && Native.Owned(process, current.User.Value)
                        && Native.NotCritical(process) && !Native.Excluded(found.ProcessName, path);
                }
            }
            catch { return false; }
            finally { Native.CloseHandle(process); }
        }
        /// <summary>Pipe name scoped to the current user and session.</summary>
        public static string DefaultNamespace {
            get {
                // The user SID and session id in the name keep separate users and sessions from
                // reaching each other's engine.
                return @"JalteTec.Engine." + WindowsIdentity.GetCurrent().User.Value + "." + Process.GetCurrentProcess().SessionId;
            }
        }
        internal static void Write(Stream stream, string value) {
            byte[] data = Utf8.GetBytes(value);
            // The cap matches the 2 MiB limit the client applies to replies, so the engine never
            // sends what the UI would refuse.
            if(data.Length > 2 * 1024 * 1024) throw new InvalidDataException("IPC reply too large");
            // The length prefix uses the host byte order on both ends; this holds only because
            // both sides run on the same machine.
            byte[] length = BitConverter.GetBytes(data.Length);
            stream.Write(length, 0, 4);
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }
        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so it loops until the buffer is full. A
        /// zero read means the peer closed mid-frame and raises EndOfStreamException.
        /// </summary>
        private static void ReadExact(Stream stream, byte[] data) {
            int offset = 0;
            while(offset < data.Length) {
                int read = stream.Read(data, offset, data.Length - offset);
                if(read <= 0) throw new EndOfStreamException();
                offset += read;
            }
        }
        internal static string Read(Stream stream, int limit) {
            byte[] header = new byte[4];
            ReadExact(stream, header);
            int length = BitConverter.ToInt32(header, 0);
            // A zero, negative or oversized length is rejected before allocating, so a bad header
            // cannot force a huge buffer.
            if(length <= 0 || length > limit) throw new InvalidDataException("IPC packet limit");
            byte[] data = new byte[length];
            ReadExact(stream, data);
            return Utf8.GetString(data);
        }
        /// <summary>Sends one request and returns a bounded response within the supplied deadline.</summary>
        public static Reply Call(string pipeName, Request request, int timeoutMs) {
            // The deadline must be between 100 ms and 15 s. It covers the connect and the whole
            // exchange.
            if(timeoutMs < 100 || timeoutMs > 15000) throw new ArgumentOutOfRangeException("timeoutMs");
            // Identification level lets the server check the caller's identity without acting as
            // it.
            using(NamedPipeClientStream pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification)) {
                pipe.Connect(timeoutMs);
                // When the deadline passes, the timer disposes the pipe, so a blocked read or
                // write fails with an exception instead of hanging.
                using(Timer bound = new Timer(delegate(object unused) { try { pipe.Dispose(); } catch {} }, null, timeoutMs, Timeout.Infinite)) {
                    JavaScriptSerializer js = new JavaScriptSerializer(); js.MaxJsonLength = 2 * 1024 * 1024; js.RecursionLimit = 32;
                    Write(pipe, js.Serialize(request));
                    return js.Deserialize<Reply>(Read(pipe, 2 * 1024 * 1024));
                }
            }
        }
        /// <summary>Runs one finite request away from the UI dispatcher.</summary>
        public static Task<Reply> CallAsync(string pipeName, Request request) {
            // Uses a fixed 3-second deadline, so the task always finishes.
            return Task.Factory.StartNew<Reply>(delegate { return Call(pipeName, request, 3000); });
        }
    }

    internal sealed class EngineServer : IDisposable {
        private readonly EngineCore core; private readonly string pipeName;
        internal volatile bool Stopping;
        internal volatile bool Quiescing;
        private NamedPipeServerStream listening; private Thread server;
        internal readonly AutoResetEvent Wake = new AutoResetEvent(false);
        internal DateTime UiUntil = DateTime.MinValue;
        internal EngineServer(EngineCore core,string pipe) { this.core=core; pipeName=pipe; }
        internal void Start() { server=new Thread(Serve); server.IsBackground=true; server.Name="Prime engine IPC"; server.Start(); }
        private void Serve() {
            while(!Stopping) {
                try {
                    // Protection is turned on and inherited rules are dropped, so only the engine
                    // user's SID gets access.
                    PipeSecurity security=new PipeSecurity(); security.SetAccessRuleProtection(true,false);
                    security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(core.Sid),PipeAccessRights.FullControl,AccessControlType.Allow));
                    // Only one instance is allowed, so clients are served one at a time.
                    using(NamedPipeServerStream pipe=new NamedPipeServerStream(pipeName,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,4096,4096,security)) {
                        listening=pipe; pipe.WaitForConnection();
                        // Checks the caller's real token. A connection from a different user is
                        // dropped without any reply.
                        bool sameUser=false; pipe.RunAsClient(delegate { using(WindowsIdentity i=WindowsIdentity.GetCurrent(true)) sameUser=i!=null&&i.User!=null&&i.User.Value==core.Sid; });
                        if(!sameUser) continue;
                        // Every connection gets 5 seconds for the read and the reply; after that
                        // the pipe is disposed.
                        using(Timer bound=new Timer(delegate(object unused) { try { pipe.Dispose(); } catch {} }, null, 5000, Timeout.Infinite)) {
                            JavaScriptSerializer js=new JavaScriptSerializer(); js.MaxJsonLength=2*1024*1024; js.RecursionLimit=32;
                            bool stop=false; List<ProfileTarget> profileReceipts=null;
                            Reply response;
                            try {
                                // Requests are limited to 64 KiB, much tighter than the 2 MiB
                                // allowed for replies.
                                Request request=js.Deserialize<Request>(EngineTransport.Read(pipe,64*1024));
                                if(request==null) throw new InvalidDataException("Empty request");
                                // All commands, and the snapshot copy below, run under the core
                                // lock, so the reply shows one consistent state.
                                lock(core.Gate) {
                                    switch(request.Command) {
                                    // Marks the UI as active for the next 8 seconds.
                                    case "snapshot": UiUntil=DateTime.UtcNow.AddSeconds(8); Wake.Set(); break;
                                    case "upsert": core.Upsert(request.Rule); Wake.Set(); break;
                                    case "delete": core.Delete(request.Path); Wake.Set(); break;
                                    case "pause": core.Pause(request.Paused); Wake.Set(); break;
                                    case "profile-capture": profileReceipts=core.CaptureProfile(request.Processes); Wake.Set(); break;
                                    case "profile-restore": core.RestoreProfile(request.LeaseIds); Wake.Set(); break;
                                    case "shutdown": case "prepare-update":
                                        bool previousPause=core.State.Paused;
                                        core.Pause(true);
                                        // While any lease is still unrestored, shutdown is refused
                                        // and the engine stays paused, so changed processes are
                                        // not left without recovery.
                                        if(core.State.Leases.Count>0) throw new IOException("Есть невосстановленные настройки; движок остаётся в паузе.");
                                        // prepare-update brings back the earlier pause flag and
                                        // saves it, so the next engine starts in the user's chosen
                                        // state.
                                        Quiescing=true; if(request.Command=="prepare-update"){core.State.Paused=previousPause; core.Persist();} stop=true; break;
                                    default: throw new ArgumentException("Неизвестная команда движка.");
                                    case "status": break;
                                    }
                                    // The rule and history lists are copied, so serialising the
                                    // reply does not read lists the engine may change later.
                                    if(core.Current!=null) {
                                        core.Current.Paused=core.State.Paused;
                                        core.Current.Rules=new List<Rule>(core.State.Rules);
                                        core.Current.History=new List<HistoryItem>(core.State.History);
                                        core.Current.Error=core.LastError;
                                    }
                                    response=new Reply{Ok=true,Snapshot=core.Current,ProfileReceipts=profileReceipts};
                                }
                            }
                            catch(Exception ex){response=new Reply{Ok=false,Error=ex.Message};}
                            try {
                                EngineTransport.Write(pipe,js.Serialize(response));
                                // Waits until the client has read the reply before the pipe is
                                // disposed.
                                pipe.WaitForPipeDrain();
                            }
                            finally { if(stop && response.Ok) { Stopping=true; Wake.Set(); } }
                        }
                    }
                }
                catch(ObjectDisposedException){}
                catch(IOException) { if(!Stopping) Thread.Sleep(250); }
                catch(Exception ex) { core.LastError="IPC: "+ex.Message; if(!Stopping) Thread.Sleep(1000); }
            }
            listening=null;
        }
        public void Dispose() {
            Stopping=true; Wake.Set();
            try { if(listening!=null) listening.Dispose(); } catch {}
            // Joining is skipped when Dispose runs on the server thread itself, which would
            // otherwise wait on its own completion.
            if(server!=null&&server!=Thread.CurrentThread) server.Join(1500);
            Wake.Dispose();
        }
    }
}
