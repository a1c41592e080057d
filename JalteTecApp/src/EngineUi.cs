/*
 * Keeps a WPF window's view of an external engine process current by polling it over a named pipe,
 * launching the engine executable when a call fails, and relaying user commands. Start wires a
 * dispatcher timer to Poll; each poll runs the pipe call on a worker task and marshals the reply
 * back to the dispatcher thread, where Current, Error and the Changed event are updated. At most
 * one poll and one command are in flight at a time, and polls are skipped while a command runs.
 * ApplicationRow is a bindable list row.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace JalteTec.Engine {
    public static class EngineUiRuntime {
        private static DispatcherTimer timer;
        private static Dispatcher dispatcher;
        private static string executable;
        private static string launchArguments;
        private static bool pending;
        private static volatile bool closed;
        private static int starts;
        private static DateTime nextStart = DateTime.MinValue;
        private static DateTime nextPoll = DateTime.MinValue;
        private static Window owner;

        public static Snapshot Current { get; private set; }
        public static string Error { get; private set; }
        public static bool ListVisible { get; set; }
        public static bool ReadOnly { get; private set; }
        public static bool CommandPending { get; private set; }
        public static string PipeName { get; private set; }
        public static event EventHandler Changed;

        public static void Start(Window window, string enginePath, string pipeOverride = null, string arguments = null, bool readOnly = false) {
            // Later calls are ignored, so the first window, path and pipe name stay for the
            // process lifetime.
            if (timer != null) return;
            owner = window;
            dispatcher = window.Dispatcher;
            executable = enginePath;
            PipeName = pipeOverride ?? EngineTransport.DefaultNamespace;
            launchArguments = arguments ?? "";
            ReadOnly = readOnly;
            timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher);
            timer.Interval = TimeSpan.FromMilliseconds(500);
            // The timer ticks every 500 ms, but Poll runs only once nextPoll has passed, so Poll
            // itself sets the real interval.
            timer.Tick += delegate { if (DateTime.UtcNow >= nextPoll) Poll(); };
            // closed is volatile because the worker task reads it off the UI thread.
            window.Closed += delegate { closed = true; timer.Stop(); };
            timer.Start();
            Poll();
        }

        /// <summary>
        /// Resets the launch counter and both delays, allowing three more launch attempts and an
        /// immediate poll.
        /// </summary>
        public static void Retry() { starts = 0; nextStart = DateTime.MinValue; nextPoll = DateTime.MinValue; Poll(); }
        public static void Refresh() { nextPoll = DateTime.MinValue; Poll(); }

        public static void DisposeLater(IDisposable value) {
            // Disposal runs on the thread pool with exceptions swallowed, so the calling thread is
            // not blocked.
            ThreadPool.QueueUserWorkItem(delegate { try { value.Dispose(); } catch {} });
        }

        private static void Notify() { EventHandler h = Changed; if (h != null) h(null, EventArgs.Empty); }

        private static void Poll() {
            if (closed || pending || CommandPending || dispatcher == null || dispatcher.HasShutdownStarted) return;
            bool visible = owner.IsVisible && owner.WindowState != WindowState.Minimized;
            bool detailed = ListVisible && visible;
            pending = true;
            // With the list shown and the window visible, a full snapshot is requested every 2 s.
            // If the window is visible but the list is hidden, only status is requested every 5 s.
            // If the window is hidden or minimized, status is requested every 10 s.
            nextPoll = DateTime.UtcNow.AddSeconds(detailed ? 2 : (visible ? 5 : 10));
            Request request = new Request { Command = detailed ? "snapshot" : "status" };
            Task.Factory.StartNew(delegate {
                try { return EngineTransport.Call(PipeName, request, 1500); }
                catch (Exception ex) {
                    // A failed call launches the engine only if the file exists, fewer than three
                    // launches have been made, and 15 s have passed since the last one. The
                    // failure is rethrown either way.
                    if (!closed && !dispatcher.HasShutdownStarted && DateTime.UtcNow >= nextStart &&
                        starts < 3 && File.Exists(executable)) {
                        starts++;
                        nextStart = DateTime.UtcNow.AddSeconds(15);
                        ProcessStartInfo info = new ProcessStartInfo(executable) {
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            WorkingDirectory = Path.GetDirectoryName(executable),
                            Arguments = launchArguments
                        };
                        // Only the Process handle is disposed; the started engine keeps running.
                        using (Process ignored = Process.Start(info)) {}
                    }
                    // After the third launch, the message asks the user to retry. Before that, it
                    // reports that the engine is starting.
                    throw new IOException(starts >= 3 ? "Движок не отвечает. Нажми «Повторить»." : "Движок запускается…", ex);
                }
            }).ContinueWith(delegate(Task<Reply> task) {
                if (dispatcher.HasShutdownStarted) return;
                dispatcher.BeginInvoke((Action)(delegate {
                    // Clearing pending on the UI thread lets the next tick poll again.
                    pending = false;
                    // Errors come from the wrapped IOException when there is one. A successful
                    // reply with no snapshot shows a waiting message, and otherwise the snapshot's
                    // own error text is used.
                    if (task.IsFaulted) Error = task.Exception.InnerException == null ? task.Exception.Message : task.Exception.InnerException.Message;
                    else if (!task.Result.Ok) Error = task.Result.Error;
                    else { Current = task.Result.Snapshot; Error = Current == null ? "Ожидаем сведения о процессах…" : Current.Error; }
                    Notify();
                }));
            });
        }

        public static void Send(Request request, Action<bool, string> done) {
            if (ReadOnly) {
                if (done != null) done(false, "Предпросмотр не изменяет настройки приложений.");
                return;
            }
            if (CommandPending) {
                if (done != null) done(false, "Дождись завершения предыдущего действия.");
                return;
            }
            // Listeners see CommandPending set before the pipe call begins.
            CommandPending = true; Notify();
            EngineTransport.CallAsync(PipeName, request).ContinueWith(delegate(Task<Reply> task) {
                if (dispatcher == null || dispatcher.HasShutdownStarted) return;
                dispatcher.BeginInvoke((Action)(delegate {
                    CommandPending = false;
                    // ok requires both a completed task and a reply marked Ok. text carries either
                    // the root exception message or the reply's error.
                    bool ok = !task.IsFaulted && task.Result.Ok;
                    string text = task.IsFaulted ? task.Exception.GetBaseException().Message : task.Result.Error;
                    // A reply without a snapshot keeps the previous Current.
                    if (ok && task.Result.Snapshot != null) Current = task.Result.Snapshot;
                    Error = ok ? (Current == null ? "" : Current.Error) : text;
                    Notify();
                    if (done != null) done(ok, text);
                    // CommandPending is now false, so this forces an immediate poll to pick up the
                    // command's effect.
                    Refresh();
                }));
            });
        }
    }

    public sealed class ApplicationRow : INotifyPropertyChanged {
        public string Key { get; set; }
        public string Path { get; set; }
        public string Name { get; set; }
        public string Subtitle { get; set; }
        public string RuleText { get; set; }
        public Brush RuleBrush { get; set; }
        public ImageSource Icon { get; set; }
        public double Cpu { get; set; }
        public double MemoryMb { get; set; }
        public bool CanManage { get; set; }
        public bool Game { get; set; }
        public bool Applied { get; set; }
        public bool HasRule { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// An empty property name tells bindings that every property changed. The setters raise
        /// nothing themselves, so callers call this after editing a row.
        /// </summary>
        public void Changed() { PropertyChangedEventHandler h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs("")); }
    }
}
