using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;

namespace JalteTec.Engine
{
    /// <summary>
    /// The engine's state and work: rules by exe path, the scan of the session's processes, and
    /// the leases that record what was changed so it can be given back. Callers hold Gate.
    /// </summary>
    internal sealed class EngineCore
    {
        /// <summary>
        /// Rule modes: off, game (only while a game runs), always. Actions: priority (below
        /// normal), eco (EcoQoS power throttling), cpusets (the rule's CPU sets).
        /// </summary>
        static readonly string[] Modes = { "off", "game", "always" }, Actions = { "priority", "eco", "cpusets" };
        const uint BelowNormal = 0x4000, Idle = 0x40, Throttle = 1;
        const int HistoryLimit = 200;
        static readonly TimeSpan ProfileGrace = TimeSpan.FromHours(6);

        internal readonly object Gate = new object();
        internal Persisted State;
        internal Snapshot Current;
        internal string LastError;
        readonly string dir, fixtureGame;
        readonly Dictionary<int, ProcessSample> samples = new Dictionary<int, ProcessSample>();
        long lastIdle, lastBusy, lastEngineCpu, lastStamp;
        string sid;

        internal EngineCore(string dir, string fixtureGame)
        {
            this.dir = dir; this.fixtureGame = fixtureGame;
            var file = StatePath;
            try { State = File.Exists(file) ? Json().Deserialize<Persisted>(File.ReadAllText(file, Encoding.UTF8)) : null; }
            catch (Exception ex) { LastError = "Состояние движка не прочитано: " + ex.Message; }
            State = State ?? new Persisted();
            State.Rules = State.Rules ?? new List<Rule>(); State.Leases = State.Leases ?? new List<Lease>();
            State.History = State.History ?? new List<HistoryItem>(); State.ProfileTargets = State.ProfileTargets ?? new List<ProfileTarget>();
            State.LegacyImported = State.LegacyImported ?? new List<string>(); State.Suppressed = State.Suppressed ?? new List<SuppressedProcess>();
            if (State.Leases.Count > 0)
            {
                // Leases on disk were left by an engine that did not exit cleanly.
                History("", "recovery", "Возвращаем изменения прошлого запуска: " + State.Leases.Count);
                GiveBack(l => true);
                Persist();
            }
        }

        /// <summary>The engine user's SID, read when first needed.</summary>
        internal string Sid { get { return sid ?? (sid = WindowsIdentity.GetCurrent().User.Value); } }
        string StatePath { get { return Path.Combine(dir, "state.json"); } }
        static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 8388608, RecursionLimit = 32 }; }

        internal void Persist()
        {
            Directory.CreateDirectory(dir);
            var temp = StatePath + ".tmp";
            File.WriteAllText(temp, Json().Serialize(State), new UTF8Encoding(false));
            if (File.Exists(StatePath)) File.Delete(StatePath);
            File.Move(temp, StatePath);
        }

        internal static bool SamePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        internal void Upsert(Rule rule)
        {
            if (rule == null || string.IsNullOrWhiteSpace(rule.Path) || !Path.IsPathRooted(rule.Path)) throw new ArgumentException("Укажи полный путь к программе.");
            if (!Modes.Contains(rule.Mode)) throw new ArgumentException("Неизвестный режим правила.");
            if (!Actions.Contains(rule.Action)) throw new ArgumentException("Неизвестное действие правила.");
            rule.CpuSets = rule.CpuSets ?? new uint[0];
            if (rule.Action == "cpusets" && rule.CpuSets.Length == 0) throw new ArgumentException("Выбери наборы ЦП для правила.");
            // Whether the machine can apply the action is checked by Scan, which sets ValidationError.
            rule.ValidationError = null;
            int index = State.Rules.FindIndex(r => SamePath(r.Path, rule.Path));
            if (index >= 0) State.Rules[index] = rule; else State.Rules.Add(rule);
            GiveBack(l => l.Scope == "rule" && SamePath(l.Path, rule.Path));
            History(rule.Path, index >= 0 ? "rule-changed" : "rule-added", rule.Mode + " · " + rule.Action);
            Persist();
        }

        internal void Delete(string path)
        {
            if (State.Rules.RemoveAll(r => SamePath(r.Path, path)) == 0) throw new ArgumentException("Правило не найдено.");
            GiveBack(l => l.Scope == "rule" && SamePath(l.Path, path));
            History(path, "rule-deleted", "");
            Persist();
        }

        internal void Pause(bool paused)
        {
            State.Paused = paused;
            if (paused) GiveBack(l => true);
            History("", paused ? "paused" : "resumed", "");
            Persist();
        }

        internal void RestoreAll()
        {
            GiveBack(l => true);
            Persist();
        }

        /// <summary>
        /// Records the UI's live processes (pid and start time) as profile targets, applied by the
        /// next Scan; the receipt's Id is the Id of the lease that will carry the change.
        /// </summary>
        internal List<ProfileTarget> CaptureProfile(List<ProfileProcess> processes)
        {
            if (processes == null) throw new ArgumentException("Не выбраны процессы.");
            var receipts = new List<ProfileTarget>();
            foreach (var wanted in processes)
            {
                var row = Current == null ? null : Current.Processes.FirstOrDefault(p => p.Pid == wanted.Pid && p.Started == wanted.Started && p.CanManage);
                if (row == null) continue;
                State.Suppressed.RemoveAll(s => s.Pid == row.Pid && s.Started == row.Started);
                var target = State.ProfileTargets.FirstOrDefault(t => t.Pid == row.Pid && t.Started == row.Started);
                if (target == null) { target = new ProfileTarget { Id = Guid.NewGuid().ToString("N"), Pid = row.Pid, Started = row.Started, Path = row.Path, Name = row.Name }; State.ProfileTargets.Add(target); }
                target.GraceUntil = DateTime.UtcNow.Add(ProfileGrace).ToString("o");
                receipts.Add(target);
            }
            if (receipts.Count > 0) { History("", "profile-captured", string.Join(", ", receipts.Select(r => r.Name))); Persist(); }
            return receipts;
        }

        /// <summary>
        /// Gives back the named leases and ends their targets; the processes are then suppressed,
        /// so nothing changes them again while they run.
        /// </summary>
        internal void RestoreProfile(string[] leaseIds)
        {
            if (leaseIds == null) throw new ArgumentException("Не выбраны изменения.");
            var ids = new HashSet<string>(leaseIds);
            var restored = GiveBack(l => ids.Contains(l.Id));
            foreach (var target in State.ProfileTargets.Where(t => ids.Contains(t.Id)).ToList())
            {
                State.ProfileTargets.Remove(target);
                Suppress(target.Pid, target.Started, target.Path);
            }
            History("", "profile-restored", ids.Count.ToString());
            Persist();
            if (!restored) throw new IOException("Не все изменения удалось вернуть.");
        }

        void Suppress(int pid, long started, string path)
        {
            if (!State.Suppressed.Any(s => s.Pid == pid && s.Started == started)) State.Suppressed.Add(new SuppressedProcess { Pid = pid, Started = started, Path = path });
        }

        void History(string app, string name, string detail)
        {
            State.History.Add(new HistoryItem { At = DateTime.UtcNow.ToString("o"), App = string.IsNullOrEmpty(app) ? "" : Path.GetFileName(app), Event = name, Detail = detail });
            if (State.History.Count > HistoryLimit) State.History.RemoveRange(0, State.History.Count - HistoryLimit);
        }

        /// <summary>
        /// Gives back every matching lease it can; one that cannot be given back stays. Returns
        /// whether all of them were given back.
        /// </summary>
        bool GiveBack(Func<Lease, bool> which)
        {
            bool all = true;
            foreach (var lease in State.Leases.Where(which).ToList())
            {
                if (Restore(lease)) { State.Leases.Remove(lease); History(lease.Path, "restored", lease.Action); }
                else all = false;
            }
            return all;
        }

        /// <summary>
        /// Puts back the original values where the applied ones are still in place; a process that
        /// is gone (pid and start time) has nothing left to give back.
        /// </summary>
        bool Restore(Lease lease)
        {
            try
            {
                IntPtr process = Native.OpenProcess(Native.Query | Native.Set, false, lease.Pid);
                // 87: no process has this pid any more.
                if (process == IntPtr.Zero) return Marshal.GetLastWin32Error() == 87;
                try
                {
                    if (Native.Started(process) != lease.Started) return true;
                    if (lease.ChangedPriority && Native.GetPriorityClass(process) == lease.AppliedPriority && !Native.SetPriorityClass(process, lease.OriginalPriority)) throw new IOException(Native.Error());
                    if (lease.ChangedEco) Native.PutPower(process, new Native.Power { ControlMask = lease.OriginalControl, StateMask = lease.OriginalState });
                    if (lease.AppliedCpuSets.Length > 0 && Native.SameSets(Native.ReadCpuSets(process), lease.AppliedCpuSets)) Native.WriteCpuSets(process, lease.OriginalCpuSets);
                    return true;
                }
                finally { Native.CloseHandle(process); }
            }
            catch (Exception ex) { LastError = "Не удалось вернуть " + Path.GetFileName(lease.Path) + ": " + ex.Message; return false; }
        }

        internal void Scan()
        {
            var timer = Stopwatch.StartNew();
            int foreground = Native.ForegroundPid();
            var snapshot = new Snapshot { Processes = new List<ProcessRow>(), Paused = State.Paused, CpuSets = Native.Topology() };
            long now = DateTime.UtcNow.Ticks, elapsed = Math.Max(1, now - lastStamp);
            var seen = new Dictionary<int, ProcessSample>();
            foreach (var p in Process.GetProcesses())
            {
                using (p)
                {
                    IntPtr process = Native.OpenProcess(Native.Query, false, p.Id);
                    if (process == IntPtr.Zero) continue;
                    try
                    {
                        var row = new ProcessRow { Pid = p.Id, Name = p.ProcessName, Started = Native.Started(process), Path = Native.Path(process) };
                        if (row.Path.Length == 0) continue;
                        row.Game = Native.GameName(row.Name) || string.Equals(row.Name, fixtureGame, StringComparison.OrdinalIgnoreCase);
                        snapshot.GameRunning |= row.Game;
                        snapshot.Cs2Running |= string.Equals(row.Name, "cs2", StringComparison.OrdinalIgnoreCase);
                        snapshot.RustRunning |= string.Equals(row.Name, "RustClient", StringComparison.OrdinalIgnoreCase);
                        long cpu = 0;
                        try { cpu = p.TotalProcessorTime.Ticks; } catch { }
                        ProcessSample sample;
                        // The manage check is made once per process (pid and start time).
                        if (!samples.TryGetValue(row.Pid, out sample) || sample.Started != row.Started || !SamePath(sample.Path, row.Path))
                            sample = new ProcessSample { Started = row.Started, CpuTicks = cpu, Stamp = now, Path = row.Path, Manage = EngineTransport.CanManageForCurrentUser(row.Pid, row.Started, row.Path) };
                        row.Cpu = Math.Round(Math.Max(0, cpu - sample.CpuTicks) * 100.0 / Math.Max(1, now - sample.Stamp) / Environment.ProcessorCount, 1);
                        sample.CpuTicks = cpu; sample.Stamp = now; seen[row.Pid] = sample;
                        row.WorkingSet = p.WorkingSet64; row.PrivateBytes = p.PrivateMemorySize64;
                        row.CanManage = sample.Manage;
                        if (!row.CanManage) row.Reason = Native.Excluded(row.Name, row.Path) ? "Системный, защитный или игровой процесс" : "Процесс другого пользователя или без доступа";
                        row.Foreground = foreground != 0 && row.Pid == foreground;
                        row.Priority = (int)Native.GetPriorityClass(process);
                        snapshot.Processes.Add(row);
                    }
                    catch { }
                    finally { Native.CloseHandle(process); }
                }
            }
            samples.Clear();
            foreach (var pair in seen) samples.Add(pair.Key, pair.Value);

            long idle, kernel, user;
            if (Native.GetSystemTimes(out idle, out kernel, out user))
            {
                long busy = kernel + user - idle;
                if (lastStamp != 0 && busy + idle > lastBusy + lastIdle) snapshot.SystemCpu = Math.Round((busy - lastBusy) * 100.0 / (busy + idle - lastBusy - lastIdle), 1);
                lastIdle = idle; lastBusy = busy;
            }
            var memory = Native.Memory();
            snapshot.PhysicalTotal = (long)memory.Total; snapshot.PhysicalAvailable = (long)memory.Available;
            using (var self = Process.GetCurrentProcess())
            {
                long engineCpu = self.TotalProcessorTime.Ticks;
                if (lastStamp != 0) snapshot.EngineCpu = Math.Round((engineCpu - lastEngineCpu) * 100.0 / elapsed / Environment.ProcessorCount, 2);
                lastEngineCpu = engineCpu;
                snapshot.Pid = self.Id; snapshot.EngineWorkingSet = self.WorkingSet64; snapshot.EnginePrivateBytes = self.PrivateMemorySize64;
                Native.Power power;
                snapshot.EcoSupported = Native.TryPower(self.Handle, out power);
            }
            lastStamp = now;
            snapshot.CpuSetsSupported = snapshot.CpuSets.Length > 0;
            foreach (var rule in State.Rules) rule.ValidationError = Unsupported(rule, snapshot);

            var alive = snapshot.Processes.ToDictionary(r => r.Pid);
            State.Suppressed.RemoveAll(s => !Alive(alive, s.Pid, s.Started));
            foreach (var target in State.ProfileTargets.Where(t => !Alive(alive, t.Pid, t.Started) || DateTime.Parse(t.GraceUntil, null, System.Globalization.DateTimeStyles.RoundtripKind) < DateTime.UtcNow).ToList())
                State.ProfileTargets.Remove(target);
            // A lease whose process is gone is dropped; one whose rule, target or condition no
            // longer holds is given back.
            int before = State.Leases.Count;
            State.Leases.RemoveAll(l => !Alive(alive, l.Pid, l.Started));
            GiveBack(l => State.Paused || (l.Scope == "rule" ? !Holds(RuleFor(l.Path, snapshot), l.Action) : !State.ProfileTargets.Any(t => t.Id == l.Id)));
            bool changed = before != State.Leases.Count;
            if (!State.Paused)
            {
                foreach (var row in snapshot.Processes.Where(r => r.CanManage && !State.Leases.Any(l => l.Pid == r.Pid && l.Started == r.Started) && !State.Suppressed.Any(s => s.Pid == r.Pid && s.Started == r.Started)))
                {
                    var rule = RuleFor(row.Path, snapshot);
                    var target = State.ProfileTargets.FirstOrDefault(t => t.Pid == row.Pid && t.Started == row.Started);
                    if (rule != null) changed |= Apply(row, rule.Action, rule.CpuSets, "rule", Guid.NewGuid().ToString("N"));
                    else if (target != null) changed |= Apply(row, "priority", null, "profile", target.Id);
                }
            }
            foreach (var row in snapshot.Processes) row.Applied = State.Leases.Any(l => l.Pid == row.Pid && l.Started == row.Started);
            if (changed) Persist();
            snapshot.At = DateTime.UtcNow.ToString("o");
            snapshot.ScanMs = Math.Round(timer.Elapsed.TotalMilliseconds, 1);
            Current = snapshot;
        }

        static bool Alive(Dictionary<int, ProcessRow> alive, int pid, long started)
        {
            ProcessRow row;
            return alive.TryGetValue(pid, out row) && row.Started == started;
        }

        /// <summary>The active, applicable rule of an exe path: mode always, or game while a game runs.</summary>
        Rule RuleFor(string path, Snapshot snapshot)
        {
            return State.Rules.FirstOrDefault(r => SamePath(r.Path, path) && r.ValidationError == null && (r.Mode == "always" || (r.Mode == "game" && snapshot.GameRunning)));
        }

        static bool Holds(Rule rule, string action) { return rule != null && rule.Action == action; }

        static string Unsupported(Rule rule, Snapshot snapshot)
        {
            if (rule.Action == "eco" && !snapshot.EcoSupported) return "Эта версия Windows не поддерживает режим эффективности.";
            if (rule.Action == "cpusets" && (!snapshot.CpuSetsSupported || rule.CpuSets.Any(id => !snapshot.CpuSets.Any(c => c.Id == id && c.Available))))
                return "Выбранные наборы ЦП недоступны на этом ПК.";
            return null;
        }

        /// <summary>
        /// Records the lease with the original values and persists it before anything is changed.
        /// A process that cannot be changed is suppressed, so it is not tried on every scan.
        /// </summary>
        bool Apply(ProcessRow row, string action, uint[] cpuSets, string scope, string id)
        {
            IntPtr process = Native.OpenProcess(Native.Query | Native.Set, false, row.Pid);
            if (process == IntPtr.Zero) { Suppress(row.Pid, row.Started, row.Path); return true; }
            var lease = new Lease { Id = id, Scope = scope, Pid = row.Pid, Started = row.Started, Path = row.Path, Action = action };
            try
            {
                if (Native.Started(process) != row.Started) return false;
                Native.Power power = new Native.Power();
                if (action == "priority")
                {
                    lease.OriginalPriority = Native.GetPriorityClass(process);
                    if (lease.OriginalPriority == 0) throw new IOException(Native.Error());
                    if (lease.OriginalPriority == BelowNormal || lease.OriginalPriority == Idle) return false;
                    lease.AppliedPriority = BelowNormal; lease.ChangedPriority = true;
                }
                else if (action == "eco")
                {
                    if (!Native.TryPower(process, out power)) throw new IOException(Native.Error());
                    lease.OriginalControl = power.ControlMask; lease.OriginalState = power.StateMask; lease.ChangedEco = true;
                }
                else
                {
                    lease.OriginalCpuSets = Native.ReadCpuSets(process);
                    if (Native.SameSets(lease.OriginalCpuSets, cpuSets)) return false;
                    lease.AppliedCpuSets = cpuSets;
                }
                State.Leases.Add(lease);
                Persist();
                if (lease.ChangedPriority && !Native.SetPriorityClass(process, BelowNormal)) throw new IOException(Native.Error());
                if (lease.ChangedEco) Native.PutPower(process, new Native.Power { ControlMask = power.ControlMask | Throttle, StateMask = power.StateMask | Throttle });
                if (lease.AppliedCpuSets.Length > 0) Native.WriteCpuSets(process, cpuSets);
                History(row.Path, "applied", action);
                return true;
            }
            catch (Exception ex)
            {
                LastError = "Не удалось изменить " + row.Name + ": " + ex.Message;
                if (State.Leases.Contains(lease) && Restore(lease)) State.Leases.Remove(lease);
                Suppress(row.Pid, row.Started, row.Path);
                return true;
            }
            finally { Native.CloseHandle(process); }
        }
    }
}
