using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public sealed class SessionFrames {
  private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double>> chains = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double>>();
  private int frameColumn = -1, chainColumn = -1, count;
  public volatile bool Limited;
  public void Line(string line, bool include) {
    if (line == null || line.Length > 8192) return;
    var fields = line.Split(',');
    if (frameColumn < 0) {
      for (var i = 0; i < fields.Length; i++) { var name = fields[i].Trim(' ', '"', '\uFEFF'); if (name == "MsBetweenPresents") frameColumn = i; if (name == "SwapChainAddress") chainColumn = i; }
      return;
    }
    if (!include || frameColumn >= fields.Length) return;
    double frame;
    if (!double.TryParse(fields[frameColumn], NumberStyles.Float, CultureInfo.InvariantCulture, out frame) || double.IsNaN(frame) || double.IsInfinity(frame) || frame <= 0 || frame > 2000) return;
    var key = chainColumn >= 0 && chainColumn < fields.Length ? fields[chainColumn] : "default";
    System.Collections.Generic.List<double> values;
    if (!chains.TryGetValue(key, out values)) { if (chains.Count >= 4) return; values = new System.Collections.Generic.List<double>(); chains.Add(key, values); }
    if (count >= 50000) { Limited = true; return; }
    values.Add(frame); count++;
  }
  public System.Collections.Generic.Dictionary<string, object> Result() {
    System.Collections.Generic.List<double> best = null;
    foreach (var candidate in chains.Values) if (best == null || candidate.Count > best.Count) best = candidate;
    var result = new System.Collections.Generic.Dictionary<string, object>();
    result["frames"] = best == null ? 0 : best.Count;
    if (best == null || best.Count < 30) { result["status"] = "no-frames"; return result; }
    double total = 0; var slow50 = 0; var slow100 = 0;
    foreach (var frame in best) { total += frame; if (frame > 50) slow50++; if (frame > 100) slow100++; }
    best.Sort();
    result["status"] = "available"; result["seconds"] = Math.Round(total / 1000, 3); result["avg"] = Math.Round(1000 * best.Count / total, 2);
    result["low1"] = Integral(best, total, 0.01); result["p99Ms"] = Math.Round(best[Math.Min(best.Count - 1, (int)Math.Ceiling(best.Count * 0.99) - 1)], 2);
    result["longFrames50"] = slow50; result["longFrames100"] = slow100;
    return result;
  }
  private static double Integral(System.Collections.Generic.List<double> sorted, double total, double fraction) {
    var remaining = total * fraction; double measured = 0, reciprocal = 0;
    for (var i = sorted.Count - 1; i >= 0 && remaining > 0; i--) { var used = Math.Min(remaining, sorted[i]); measured += used; reciprocal += used / sorted[i]; remaining -= used; }
    return measured <= 0 ? 0 : Math.Round(1000 * reciprocal / measured, 2);
  }
}

public static class SessionSampler {
  private struct Limits { public long ProcessTime; public long JobTime; public uint Flags; public UIntPtr MinWs; public UIntPtr MaxWs; public uint Active; public UIntPtr Affinity; public uint Priority; public uint Scheduling; }
  private struct Io { public ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes; }
  private struct Extended { public Limits Basic; public Io Io; public UIntPtr ProcessMemory, JobMemory, PeakProcess, PeakJob; }
  [StructLayout(LayoutKind.Sequential)] private struct Wnode { public uint Size, Provider; public ulong Context; public long Time; public Guid Guid; public uint Clock, Flags; }
  [StructLayout(LayoutKind.Sequential)] private struct TraceProperties { public Wnode Node; public uint BufferSize, Min, Max, FileSize, Mode, Flush, Enable; public int Age; public uint Buffers, Free, EventsLost, Written, LogLost, RealLost; public IntPtr Thread; public uint FileOffset, NameOffset; }
  [DllImport("advapi32.dll", CharSet = CharSet.Unicode)] private static extern uint ControlTraceW(ulong handle, string name, IntPtr properties, uint control);
  [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
  [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr CreateJobObject(IntPtr attributes, string name);
  [DllImport("kernel32.dll")] private static extern bool SetInformationJobObject(IntPtr job, int kind, IntPtr info, uint length);
  [DllImport("kernel32.dll")] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
  [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
  public static uint StopTrace(string name) {
    if (!Regex.IsMatch(name ?? "", "^PrimeSession-[a-f0-9]{32}$")) throw new ArgumentException("Not an owned trace name");
    var size = Marshal.SizeOf(typeof(TraceProperties)) + 2048; var pointer = Marshal.AllocHGlobal(size);
    try { Marshal.Copy(new byte[size], 0, pointer, size); var properties = new TraceProperties(); properties.Node.Size = (uint)size; properties.Node.Flags = 0x00020000; properties.NameOffset = (uint)Marshal.SizeOf(typeof(TraceProperties)); Marshal.StructureToPtr(properties, pointer, false); return ControlTraceW(0, name, pointer, 1); }
    finally { Marshal.FreeHGlobal(pointer); }
  }
  private static IntPtr ChildJob() {
    var job = CreateJobObject(IntPtr.Zero, null);
    if (job == IntPtr.Zero) throw new IOException("Cannot create sampler job");
    var info = new Extended(); info.Basic.Flags = 0x2000; var size = Marshal.SizeOf(typeof(Extended)); var pointer = Marshal.AllocHGlobal(size);
    try { Marshal.StructureToPtr(info, pointer, false); if (!SetInformationJobObject(job, 9, pointer, (uint)size)) throw new IOException("Cannot constrain sampler job"); }
    catch { CloseHandle(job); throw; }
    finally { Marshal.FreeHGlobal(pointer); }
    return job;
  }
  private static bool Foreground(int pid) { uint current; GetWindowThreadProcessId(GetForegroundWindow(), out current); return (int)current == pid; }
  public static System.Collections.Generic.Dictionary<string, object> Capture(string presentMon, int target, int owner, int duration, bool requireFocus, string traceName = null) {
    if (duration < 2 || duration > 15) throw new ArgumentOutOfRangeException("duration");
    var ownerProcess = Process.GetProcessById(owner); if (ownerProcess.HasExited) throw new IOException("Application exited");
    if (traceName == null) traceName = "PrimeSession-" + Guid.NewGuid().ToString("N");
    if (!Regex.IsMatch(traceName, "^PrimeSession-[a-f0-9]{32}$")) throw new ArgumentException("Not an owned trace name");
    var result = new System.Collections.Generic.Dictionary<string, object>();
    var frames = new SessionFrames(); double ownerCpu = 0; long memory = 0; string reason = "complete";
    IntPtr job = IntPtr.Zero; Process pm = null; Task reader = null;
    var timer = Stopwatch.StartNew(); double pmCpu = 0, lastCpu = 0;
    try {
      job = ChildJob();
      var info = new ProcessStartInfo(presentMon, "--process_id " + target + " --output_stdout --v1_metrics --no_console_stats --no_track_display --no_track_gpu --no_track_input --timed " + duration + " --terminate_after_timed --terminate_on_proc_exit --session_name " + traceName);
      info.UseShellExecute = false; info.CreateNoWindow = true; info.RedirectStandardOutput = true;
      info.RedirectStandardError = true;
      pm = Process.Start(info);
      try { pm.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
      if (!AssignProcessToJobObject(job, pm.Handle)) throw new IOException("Cannot attach PresentMon to sampler job");
      pm.StandardError.ReadToEndAsync();
      reader = Task.Run(() => { string line; while ((line = pm.StandardOutput.ReadLine()) != null) frames.Line(line, !requireFocus || Foreground(target)); });
      while (!pm.WaitForExit(500)) {
        pm.Refresh(); var current = Process.GetCurrentProcess(); pmCpu = pm.TotalProcessorTime.TotalMilliseconds; ownerCpu = pmCpu + current.TotalProcessorTime.TotalMilliseconds;
        var cpuUsage = (ownerCpu - lastCpu) / timer.Elapsed.TotalMilliseconds / Environment.ProcessorCount * 100;
        memory = Math.Max(memory, pm.PeakWorkingSet64 + current.PeakWorkingSet64);
        if (ownerProcess.HasExited) { reason = "owner-exit"; break; }
        if (timer.Elapsed.TotalSeconds > duration + 8) { reason = "timeout"; break; }
        if (timer.Elapsed.TotalSeconds > 3 && cpuUsage > 1) { reason = "cpu-budget"; break; }
        if (memory > 128L * 1024 * 1024) { reason = "memory-budget"; break; }
        if (frames.Limited) { reason = "frame-limit"; break; }
        if (requireFocus && !Foreground(target)) { reason = "focus-lost"; break; }
      }
      if (!pm.HasExited) pm.Kill();
      pm.WaitForExit(2000);
      if (reader != null && !reader.Wait(2000)) reason = "reader-timeout";
      pmCpu = pm.TotalProcessorTime.TotalMilliseconds; memory = Math.Max(memory, pm.PeakWorkingSet64 + Process.GetCurrentProcess().PeakWorkingSet64);
      result = frames.Result(); if (pm.ExitCode != 0 && reason == "complete") result["status"] = "capture-error";
    } finally { try { StopTrace(traceName); } catch { }; if (job != IntPtr.Zero) CloseHandle(job); if (pm != null) { try { if (!pm.HasExited) pm.Kill(); } catch { } pm.Dispose(); } ownerProcess.Dispose(); }
    timer.Stop(); ownerCpu = pmCpu + Process.GetCurrentProcess().TotalProcessorTime.TotalMilliseconds - lastCpu; result["reason"] = reason; result["wallSeconds"] = Math.Round(timer.Elapsed.TotalSeconds, 3); result["cpuMs"] = Math.Round(ownerCpu, 2); result["cpuPercent"] = Math.Round(ownerCpu / Math.Max(1, timer.Elapsed.TotalMilliseconds) / Environment.ProcessorCount * 100, 3); result["peakMB"] = Math.Round(memory / 1048576.0, 2);
    return result;
  }
  public static int Main(string[] args) {
    if (args.Length != 6) return 2;
    var output = Path.GetFullPath(args[2]);
    System.Collections.Generic.Dictionary<string, object> result;
    try { result = Capture(args[0], int.Parse(args[1]), int.Parse(args[3]), int.Parse(args[4]), true, args[5]); }
    catch (Exception error) { result = new System.Collections.Generic.Dictionary<string, object> { { "status", "capture-error" }, { "reason", error.GetType().Name } }; }
    var temp = output + ".tmp"; File.WriteAllText(temp, new JavaScriptSerializer().Serialize(result), new UTF8Encoding(false));
    if (File.Exists(output)) File.Delete(output);
    File.Move(temp, output);
    return 0;
  }
}
