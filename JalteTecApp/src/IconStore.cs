/*
 * Loads 24x24 icons for file paths on one worker thread. Get queues a job and returns its task;
 * the thread drains the queue, turns each icon into a frozen bitmap and completes the task, with
 * null on any failure.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JalteTec.Engine;

internal static class IconStore {
    /// <summary>
    /// Holds at most 128 pending jobs. When full, TryAdd fails at once and Get returns a task
    /// already holding null instead of blocking.
    /// </summary>
    static readonly BlockingCollection<Job> queue = new(128);
    sealed class Job { internal string Path; internal TaskCompletionSource<ImageSource> Result; }

    // All shell icon extraction is serialized on one background thread running below normal priority.
    static IconStore() => new Thread(() => {
        foreach (var job in queue.GetConsumingEnumerable()) {
            try {
                using var icon = Icon.ExtractAssociatedIcon(job.Path);
                if (icon == null) { job.Result.SetResult(null); continue; }
                var source = Imaging.CreateBitmapSourceFromHIcon(
                    icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(24, 24));
                // Freezing lets the UI thread use a bitmap created on this thread.
                source.Freeze();
                job.Result.SetResult(source);
            } catch { job.Result.TrySetResult(null); }
        }
    }) {
        IsBackground = true, Name = "Prime app icons", Priority = ThreadPriority.BelowNormal
    }.Start();

    internal static Task<ImageSource> Get(string path) {
        var job = new Job { Path = path, Result = new TaskCompletionSource<ImageSource>() };
        if (!queue.TryAdd(job)) job.Result.SetResult(null);
        return job.Result.Task;
    }
}
