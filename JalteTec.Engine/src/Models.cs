/*
 * Plain data classes for the engine: per-file rules, CPU set descriptions, process rows, history
 * entries, leases, the persisted state, and the request, reply and snapshot messages. Persisted
 * groups rules, leases, history, profile targets, legacy imports and suppressed markers. Request
 * and Reply carry a command in and a Snapshot with optional profile receipts back. The classes
 * hold no logic beyond constructor defaults.
 */
using System;
using System.Collections.Generic;

namespace JalteTec.Engine {
    /// <summary>Persistent per-file policy.</summary>
    public sealed class Rule {
        public string Path {get;set;}
        public string Mode {get;set;}
        public string Action {get;set;}
        public uint[] CpuSets {get;set;}
        public string ValidationError {get;set;}
        /// <summary>
        /// A new rule starts with Mode "off", Action "priority" and an empty CpuSets array rather
        /// than null.
        /// </summary>
        public Rule() {Mode="off";Action="priority";CpuSets=new uint[0];}
    }

    /// <summary>
    /// CpuSet gives each set its id, processor group, logical and core indexes, efficiency class
    /// and availability.
    /// </summary>
    public sealed class CpuSet {public uint Id {get;set;} public int Group {get;set;} public int LogicalIndex {get;set;} public int CoreIndex {get;set;} public int EfficiencyClass {get;set;} public bool Available {get;set;}}
    public sealed class ProcessRow {
        /// <summary>
        /// Pid and Started appear together here and in Lease, ProfileProcess, SuppressedProcess and
        /// ProfileTarget, so a process is named by both values and not by its id alone.
        /// </summary>
        public int Pid {get;set;} public long Started {get;set;} public string Name {get;set;} public string Path {get;set;} public string Reason {get;set;}
        public double Cpu {get;set;} public long WorkingSet {get;set;} public long PrivateBytes {get;set;} public bool CanManage {get;set;}
        public bool Foreground {get;set;} public bool Game {get;set;} public int Priority {get;set;} public bool Applied {get;set;}
    }
    public sealed class HistoryItem {public string At {get;set;} public string App {get;set;} public string Event {get;set;} public string Detail {get;set;}}
    /// <summary>One process currently changed by the engine; recovery state on disk.</summary>
    public sealed class Lease {
        /// <summary>
        /// ChangedPriority and ChangedEco flag which kinds of change a lease holds, next to the
        /// process's Pid, Started and Path.
        /// </summary>
        public string Id {get;set;} public string Scope {get;set;} public bool ChangedPriority {get;set;} public bool ChangedEco {get;set;} public int Pid {get;set;} public long Started {get;set;} public string Path {get;set;} public string Action {get;set;}
        /// <summary>
        /// Priority, control and state values are kept as unsigned integers, with the original
        /// beside the applied value.
        /// </summary>
        public uint OriginalPriority {get;set;} public uint AppliedPriority {get;set;} public uint OriginalControl {get;set;}
        public uint OriginalState {get;set;} public uint[] OriginalCpuSets {get;set;} public uint[] AppliedCpuSets {get;set;}
        /// <summary>
        /// Both CPU set arrays start empty rather than null.
        /// </summary>
        public Lease(){OriginalCpuSets=new uint[0];AppliedCpuSets=new uint[0];}
    }
    public sealed class Persisted {
        public int Version {get;set;} public bool Paused {get;set;} public List<Rule> Rules {get;set;} public List<Lease> Leases {get;set;} public List<HistoryItem> History {get;set;} public List<ProfileTarget> ProfileTargets {get;set;} public List<string> LegacyImported {get;set;} public List<SuppressedProcess> Suppressed {get;set;}
        /// <summary>
        /// Version starts at 1, and Rules, Leases, History, ProfileTargets and LegacyImported start
        /// as empty lists; Suppressed is not set by this constructor and stays null.
        /// </summary>
        public Persisted(){Version=1;Rules=new List<Rule>();Leases=new List<Lease>();History=new List<HistoryItem>();ProfileTargets=new List<ProfileTarget>();LegacyImported=new List<string>();}
    }
    /// <summary>
    /// A Request pairs a Command string with optional arguments: a rule, a path, a paused flag, a
    /// process list and lease ids.
    /// </summary>
    public sealed class Request {public string Command {get;set;} public Rule Rule {get;set;} public string Path {get;set;} public bool Paused {get;set;} public List<ProfileProcess> Processes {get;set;} public string[] LeaseIds {get;set;}}
    public sealed class Snapshot {
        public string At {get;set;} public int Pid {get;set;} public bool Paused {get;set;} public bool GameRunning {get;set;} public bool Cs2Running {get;set;} public bool RustRunning {get;set;} public string Error {get;set;}
        public double ScanMs {get;set;} public double EngineCpu {get;set;} public double SystemCpu {get;set;}
        public long PhysicalTotal {get;set;} public long PhysicalAvailable {get;set;} public long EngineWorkingSet {get;set;} public long EnginePrivateBytes {get;set;}
        public bool CpuSetsSupported {get;set;} public bool EcoSupported {get;set;} public List<ProcessRow> Processes {get;set;}
        public List<Rule> Rules {get;set;} public List<HistoryItem> History {get;set;} public CpuSet[] CpuSets {get;set;}
    }
    /// <summary>
    /// A Reply pairs Ok and Error with an optional Snapshot and profile receipts.
    /// </summary>
    public sealed class Reply {public bool Ok {get;set;} public string Error {get;set;} public Snapshot Snapshot {get;set;} public List<ProfileTarget> ProfileReceipts {get;set;}}
    public sealed class ProfileProcess {public int Pid {get;set;} public long Started {get;set;}}
    /// <summary>Persisted "already evaluated" process marker.</summary>
    public sealed class SuppressedProcess {public int Pid {get;set;} public long Started {get;set;} public string Path {get;set;}}
    /// <summary>Process-profile receipt.</summary>
    public sealed class ProfileTarget {
        /// <summary>
        /// GraceUntil is held as a string, as are the At times in HistoryItem and Snapshot.
        /// </summary>
        public string Id {get;set;} public int Pid {get;set;} public long Started {get;set;} public string Path {get;set;} public string Name {get;set;} public string GraceUntil {get;set;}
    }
}
