/*
 * Holds one process sample: start time, CPU ticks, a stamp, the path and a manage flag.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Web.Script.Serialization;

namespace JalteTec.Engine {
    internal sealed class ProcessSample {
        internal long Started; internal long CpuTicks; internal long Stamp; internal string Path; internal bool Manage;
    }
}
