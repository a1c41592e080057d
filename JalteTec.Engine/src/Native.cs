using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace JalteTec.Engine
{
    // Common Windows kernel32, advapi32 and user32 calls used by the local process engine.
    internal static class Native
    {
        internal const uint Query = 0x1000, Set = 0x0200;

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr OpenProcess(uint access, bool inherit, int id);
        [DllImport("kernel32.dll")]
        internal static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern uint GetPriorityClass(IntPtr process);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetPriorityClass(IntPtr process, uint value);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool IsProcessCritical(IntPtr process, out bool critical);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetProcessTimes(IntPtr process, out long created, out long exited, out long kernel, out long user);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref int size);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr hwnd, out int pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetSystemCpuSetInformation(IntPtr data, uint length, out uint returned, IntPtr process, uint flags);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetProcessDefaultCpuSets(IntPtr process, [Out] uint[] ids, uint count, out uint required);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetProcessDefaultCpuSets(IntPtr process, uint[] ids, uint count);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetProcessInformation(IntPtr process, int type, ref Power state, uint length);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetProcessInformation(IntPtr process, int type, ref Power state, uint length);

        internal static MemoryStatus Memory()
        {
            // Length must hold the structure size before the call or it fails; the result is not
            // checked, so on failure the fields stay zero.
            var status = new MemoryStatus { Length = (uint)Marshal.SizeOf(typeof(MemoryStatus)) };
            GlobalMemoryStatusEx(ref status);
            return status;
        }

        internal static string Error()
        {
            return new Win32Exception(Marshal.GetLastWin32Error()).Message;
        }

        internal static long Started(IntPtr process)
        {
            long created, exited, kernel, user;
            // The creation time is a FILETIME count of 100 ns ticks since 1601 UTC.
            if (!GetProcessTimes(process, out created, out exited, out kernel, out user))
            {
                throw new Win32Exception();
            }
            return created;
        }

        internal static string Path(IntPtr process)
        {
            // 32768 characters covers the longest extended-length path; size is in characters and
            // is updated to the written length.
            var name = new StringBuilder(32768);
            int size = name.Capacity;
            // An empty string signals failure, which Excluded treats as excluded.
            return QueryFullProcessImageName(process, 0, name, ref size) ? name.ToString() : "";
        }

        internal static bool Owned(IntPtr process, string sid)
        {
            IntPtr token;
            // Access 0x8 asks only to query the token; if it cannot be opened, the process is
            // treated as not owned.
            if (!OpenProcessToken(process, 0x8, out token))
            {
                return false;
            }
            try
            {
                using (var identity = new System.Security.Principal.WindowsIdentity(token))
                {
                    return identity.User != null && identity.User.Value == sid;
                }
            }
            finally
            {
                // The token is closed here even if building the identity throws.
                CloseHandle(token);
            }
        }

        internal static bool NotCritical(IntPtr process)
        {
            bool critical;
            // A failed query counts as critical, so unknown processes are left alone.
            return IsProcessCritical(process, out critical) && !critical;
        }

        internal static int ForegroundPid()
        {
            int pid;
            // With no foreground window the pid stays 0, which callers should not treat as a real
            // process.
            GetWindowThreadProcessId(GetForegroundWindow(), out pid);
            return pid;
        }

        internal static bool TryPower(IntPtr process, out Power power)
        {
            // Version 1 is set before the call because the structure version is read as input.
            power = new Power { Version = 1 };
            try
            {
                return GetProcessInformation(process, 4, ref power, (uint)Marshal.SizeOf(typeof(Power)));
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        }

        internal static void PutPower(IntPtr process, Power power)
        {
            // Version is forced to 1 so a caller-built value without it is still accepted.
            power.Version = 1;
            if (!SetProcessInformation(process, 4, ref power, (uint)Marshal.SizeOf(typeof(Power))))
            {
                throw new Win32Exception();
            }
        }

        internal static uint[] ReadCpuSets(IntPtr process)
        {
            uint required;
            // The first call asks only for the count; error 122 (insufficient buffer) is the
            // expected reply when the process has CPU sets.
            if (!GetProcessDefaultCpuSets(process, null, 0, out required) &&
                Marshal.GetLastWin32Error() != 122)
            {
                throw new Win32Exception();
            }
            // Caps the allocation at 4096 ids so an unexpected count cannot size a huge array.
            if (required > 4096)
            {
                throw new InvalidOperationException("Invalid CPU Set count");
            }
            // Zero means the process has no default CPU sets, which is returned as an empty array
            // rather than an error.
            if (required == 0)
            {
                return new uint[0];
            }
            var ids = new uint[required];
            if (!GetProcessDefaultCpuSets(process, ids, required, out required))
            {
                throw new Win32Exception();
            }
            return ids;
        }

        internal static void WriteCpuSets(IntPtr process, uint[] ids)
        {
            // A null or empty array passes a count of 0, which clears the process default CPU
            // sets.
            if (!SetProcessDefaultCpuSets(process, ids, (uint)(ids == null ? 0 : ids.Length)))
            {
                throw new Win32Exception();
            }
        }

        internal static CpuSet[] Topology()
        {
            try
            {
                // The first call only reports the needed byte length; its return value is ignored
                // because it fails by design with a null buffer.
                uint len; GetSystemCpuSetInformation(IntPtr.Zero, 0, out len, IntPtr.Zero, 0);
                // Lengths above 1 MiB are treated as invalid and give an empty topology instead of
                // a large allocation.
                if (len == 0 || len > 1048576) return new CpuSet[0];
                IntPtr data = Marshal.AllocHGlobal((int)len);
                try
                {
                    uint used;
                    if (!GetSystemCpuSetInformation(data, len, out used, IntPtr.Zero, 0)) return new CpuSet[0];
                    var result = new List<CpuSet>();
                    int p = 0;
                    // Each record starts with a 4-byte size and 4-byte type; 32 bytes is the
                    // smallest record read here, so shorter tails are ignored.
                    while (p + 32 <= used)
                    {
                        int size = Marshal.ReadInt32(data, p), type = Marshal.ReadInt32(data, p + 4);
                        // A size below 32 or past the filled length would misread or loop, so
                        // parsing stops and keeps what was read so far.
                        if (size < 32 || (long)p + size > used) break;
                        if (type == 0)
                        {
                            // CPU Set fields are packed starting after the record size and type.
                            byte flags = Marshal.ReadByte(data, p + 19);
                            // Available is true when the flags byte lacks bit 2, or has bit 4 set
                            // despite bit 2.
                            result.Add(new CpuSet { Id = (uint)Marshal.ReadInt32(data, p + 8), Group = (ushort)Marshal.ReadInt16(data, p + 12), LogicalIndex = Marshal.ReadByte(data, p + 14), CoreIndex = Marshal.ReadByte(data, p + 15), EfficiencyClass = Marshal.ReadByte(data, p + 18), Available = (flags & 2) == 0 || (flags & 4) != 0 });
                        }
                        // Records are walked by their own size, so record types other than 0 are
                        // skipped without being parsed.
                        p += size;
                    }
                    return result.ToArray();
                }
                finally { Marshal.FreeHGlobal(data); }
            }
            catch (EntryPointNotFoundException) { return new CpuSet[0]; }
        }

        internal static bool SameSets(uint[] a, uint[] b)
        {
            // Compares the sets as multisets regardless of order; null counts as empty, so null
            // and an empty array match.
            return (a ?? new uint[0]).OrderBy(x => x).SequenceEqual((b ?? new uint[0]).OrderBy(x => x));
        }

        internal static bool GameName(string name)
        {
            return string.Equals(name, "cs2", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "RustClient", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool Excluded(string name, string path)
        {
            // A process whose image path cannot be read is always excluded.
            if (string.IsNullOrEmpty(path)) return true;
            var n = name.ToLowerInvariant();
            // The trailing backslash keeps sibling folders whose names only start with the Windows
            // folder name from matching.
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\";
            var lowerPath = path.ToLowerInvariant();
            bool security = new[] { "\\eset\\", "\\kaspersky lab\\", "\\bitdefender\\", "\\malwarebytes\\",
                                    "\\avast software\\", "\\avg\\", "\\norton\\", "\\symantec\\", "\\sophos\\", "\\trend micro\\" }
                                 .Any(p => lowerPath.Contains(p));
            // Name checks use the lowercased name, so callers should pass it without the .exe
            // extension for the exact matches to apply.
            return path.StartsWith(windows, StringComparison.OrdinalIgnoreCase) || security || GameName(name)
                || n.StartsWith("jaltetec") || n.Contains("faceit") || n.Contains("easyanticheat")
                || n.Contains("battleye") || n.Contains("anticheat") || n.Contains("msmpeng")
                || n.Contains("mpcmdrun") || n.Contains("securityhealth") || n.Contains("antimalware")
                || n == "csrss" || n == "wininit" || n == "winlogon" || n == "lsass" || n == "services"
                || n == "smss" || n == "dwm" || n == "audiodg" || n == "explorer";
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct MemoryStatus
        {
            public uint Length, Load;
            public ulong Total, Available, PageTotal, PageAvailable, VirtualTotal, VirtualAvailable, Extended;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct Power { public uint Version, ControlMask, StateMask; }
    }
}
