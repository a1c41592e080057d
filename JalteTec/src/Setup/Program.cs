/*
 * Entry point of the setup executable; it picks a mode from the first argument and the argument
 * count. update hands off to InAppUpdate, and wizard or uninstall open SetupWizard under a
 * machine-wide mutex. run, show and swap each perform one step and, on failure, show an error
 * window parsed from an embedded XAML resource. Each mode builds a SetupJournal whose candidate
 * log paths are the path from the command line, then a fresh file under LocalApplicationData, then
 * one under TEMP. An unrecognised argument shape returns 64 without logging anything.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace JalteTec.Setup
{
    internal static class Program
    {
        /// <summary>
        /// Returned whenever a failure has already been shown to the user, either in the error
        /// window or in a message box.
        /// </summary>
        internal const int ShownFailure = 10;
        [STAThread]
        static int Main(string[] args)
        {
            // update takes exactly five arguments, or six when the sixth is --auto-update; that
            // sixth argument is passed on only as a flag.
            if ((args.Length == 5 || (args.Length == 6 && args[5] == "--auto-update")) && args[0] == "update")
            {
                var updateVersion = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
                return InAppUpdate.Run(new SetupJournal(new[] { args[1], SetupJournal.FreshPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)), SetupJournal.FreshPath(Path.GetTempPath()) }),
                    args[2], args[3], args[4], updateVersion, args.Length == 6);
            }
            if (args.Length == 5 && (args[0] == "wizard" || args[0] == "uninstall"))
            {
                var journal = new SetupJournal(new[] { args[1], SetupJournal.FreshPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)), SetupJournal.FreshPath(Path.GetTempPath()) });
                var wizardVersion = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
                journal.Write("wizard", "PRIME " + wizardVersion + "; Windows=" + Environment.OSVersion.Version);
                try
                {
                    // An uninstall from the Windows entry runs the setup inside <target>, which cannot be deleted
                    // while it runs (nor while it is a current directory): a copy in a fresh TEMP folder runs it
                    // with the same arguments instead.
                    var self = Assembly.GetExecutingAssembly().Location;
                    if (args[0] == "uninstall" && InstalledProcesses.UnderRoot(self, args[3]))
                    {
                        var copy = Path.Combine(Path.GetTempPath(), "JalteTec.Setup." + Guid.NewGuid().ToString("N"), Path.GetFileName(self));
                        Directory.CreateDirectory(Path.GetDirectoryName(copy));
                        File.Copy(self, copy);
                        if (File.Exists(self + ".config")) { File.Copy(self + ".config", copy + ".config"); }
                        journal.Write("wizard", "Uninstall continues from a copy: " + copy);
                        // Each argument is wrapped in quotes and joined, so {uninstall, a, b}
                        // becomes "uninstall" "a" "b". This process then returns 0 at once without
                        // waiting for the copy.
                        Process.Start(new ProcessStartInfo(copy, "\"" + string.Join("\" \"", args) + "\"") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(copy) }).Dispose();
                        return 0;
                    }
                    // Only one wizard or uninstall runs at a time. The Global prefix places the
                    // mutex in the machine-wide namespace, and WaitOne(0) does not block. An
                    // AbandonedMutexException still gives ownership to this process, so a mutex
                    // left behind by a process that exited without releasing it does not lock
                    // setup out. ReleaseMutex is reached only on the path where this process owns
                    // the mutex.
                    using (var single = new Mutex(false, @"Global\JalteTec.Setup"))
                    {
                        bool mine;
                        try { mine = single.WaitOne(0); }
                        catch (AbandonedMutexException) { mine = true; }
                        if (!mine)
                        {
                            journal.Write("mutex", "Another installer is active");
                            MessageBox.Show("Установщик PRIME уже открыт. Заверши его работу перед повторным запуском.", "JALTETEC");
                            return ShownFailure;
                        }
                        try { return new SetupWizard(journal, args[2], args[3], args[4], wizardVersion, args.Length == 6, args[0] == "uninstall").Show(); }
                        finally { single.ReleaseMutex(); }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure here is logged and reported together with the journal path, or
                    // with the note that no journal could be written when SavedPath is null. That
                    // includes copying the setup for uninstall and building or showing the wizard.
                    journal.Write("wizard", ex.GetType().Name + ": " + ex.Message);
                    MessageBox.Show("Не удалось открыть установщик PRIME. Журнал: " + (journal.SavedPath ?? "недоступен"), "JALTETEC");
                    return ShownFailure;
                }
            }
            // Only run or show with five arguments, or swap with six, are accepted. In these modes
            // args[1] is the step name and args[2] the preferred log path.
            if (args.Length == 0 || ((args.Length != 5 || (args[0] != "run" && args[0] != "show")) && (args.Length != 6 || args[0] != "swap")))
            {
                return 64;
            }
            var step = args[1];
            var version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
            var writer = new SetupJournal(new[] { args[2], SetupJournal.FreshPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)), SetupJournal.FreshPath(Path.GetTempPath()) });
            writer.Write(step, "PRIME " + version + "; Windows=" + Environment.OSVersion.Version + "; CLR=" + Environment.Version);
            SetupFailure failure;
            if (args[0] == "swap")
            {
                // The journal's Write method is InstallSwap's logger; only a failed swap goes on
                // to the error window.
                var swap = new InstallSwap(writer.Write).Execute(args[3], args[4], args[5]);
                if (swap.Ok) { return 0; }
                failure = SetupFailure.FromSwap(swap);
            }
            else if (args[0] == "run")
            {
                try
                {
                    writer.Write(step, "Starting component=" + Path.GetFileName(args[3]));
                    // The component runs with its own folder as working directory and without a
                    // console window, and this process blocks until it exits.
                    var start = new ProcessStartInfo(args[3], args[4]) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(args[3]) };
                    using (var process = Process.Start(start))
                    {
                        if (process == null) { throw new InvalidOperationException("Process.Start returned null"); }
                        process.WaitForExit(); writer.Write(step, "Child exit code=" + process.ExitCode);
                        if (process.ExitCode == 0) { return 0; }
                        // Exit codes from 40000 to 105535 are logged as a native error offset by
                        // 40000, which covers 0 to 65535; for example, 40005 is logged as native
                        // error=5. The failure itself is still built from the raw exit code.
                        if (process.ExitCode >= 40000 && process.ExitCode <= 105535) { writer.Write(step, "Nested launcher native error=" + (process.ExitCode - 40000)); }
                        failure = SetupFailure.FromChild(step, process.ExitCode);
                    }
                }
                catch (Exception ex)
                {
                    // Only a Win32Exception carries a native error code; for any other exception
                    // the failure is built with null.
                    var native = ex is System.ComponentModel.Win32Exception ? ((System.ComponentModel.Win32Exception)ex).NativeErrorCode : (int?)null;
                    writer.Write(step, "Launch failed; native=" + (native.HasValue ? native.Value.ToString() : "unknown") + "; type=" + ex.GetType().Name + "; " + ex.Message);
                    failure = SetupFailure.From(step, native);
                }
            }
            else
            {
                // show reports a stop that its caller already decided on. args[3] and args[4] are
                // logged as given, and no process is started.
                writer.Write(step, "Installer stopped: " + args[3] + "; " + args[4]);
                failure = SetupFailure.From(step);
            }
            writer.Write(step, "Failure kind=" + failure.Kind);
            // If the error window cannot be built or shown, a plain message box still gives the
            // failure's title, its message and where the journal is.
            try { ShowFailure(writer, failure, version); }
            catch (Exception ex)
            {
                writer.Write("error-window", "Could not open report window: " + ex.GetType().Name + "; " + ex.Message);
                MessageBox.Show(failure.Title + "\n\n" + failure.Message + "\n\n" + (writer.SavedPath == null ? "Журнал записать не удалось. Сохрани снимок этой ошибки." : "Журнал: " + writer.SavedPath), "JALTETEC", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return ShownFailure;
        }

        /// <summary>
        /// Parses the window from XAML text at run time and then fills its named elements, so every
        /// name passed to Get must exist in the resource with a matching type. If one is missing,
        /// Get returns null and the next access throws; Main catches that and falls back to a
        /// message box. ShowDialog blocks until the window closes.
        /// </summary>
        static void ShowFailure(SetupJournal journal, SetupFailure failure, string version)
        {
            string xaml;
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SetupSupport.ErrorWindow.xaml"))
            using (var reader = new StreamReader(stream)) { xaml = reader.ReadToEnd(); }
            var assets = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets");
            var folder = new Uri(assets + Path.DirectorySeparatorChar).AbsoluteUri;
            // The placeholder becomes the file URI of the assets folder next to the executable. It
            // is XML-escaped because it is inserted into XAML markup before parsing.
            xaml = xaml.Replace("@FONTS@", System.Security.SecurityElement.Escape(folder));
            var window = (Window)System.Windows.Markup.XamlReader.Parse(xaml);
            // Maximum size follows the work area minus 16, but never goes below 400 by 680; a work
            // area 1040 high gives MaxHeight 1024, and one 380 high gives 400. Minimums are then
            // lowered where needed so that none exceeds its maximum.
            window.MaxHeight = Math.Max(400, SystemParameters.WorkArea.Height - 16);
            window.MaxWidth = Math.Max(680, SystemParameters.WorkArea.Width - 16);
            window.MinHeight = Math.Min(window.MinHeight, window.MaxHeight);
            window.MinWidth = Math.Min(window.MinWidth, window.MaxWidth);
            T Get<T>(string name) where T : class { return window.FindName(name) as T; }
            Get<System.Windows.Controls.TextBlock>("ErrorTitle").Text = failure.Title;
            Get<System.Windows.Controls.TextBlock>("ErrorText").Text = failure.Message;
            Get<System.Windows.Controls.TextBlock>("Version").Text = version;
            Get<System.Windows.Controls.TextBox>("Report").Text = journal.Text + "\r\n" + (journal.SavedPath == null ? "Журнал на диске: недоступен" : "Журнал: " + journal.SavedPath);
            // saved decides the wording, the colour of the status dot and what Export does. With a
            // log on disk, Export saves a copy through a dialog; without one, it puts the journal
            // text on the clipboard, because that text then exists only in memory.
            bool saved = journal.SavedPath != null;
            Get<System.Windows.Controls.TextBlock>("ReportTitle").Text = !saved ? "Не удалось записать журнал на диск" : (failure.StatusTitle ?? "Отчёт установщика сохранён");
            Get<System.Windows.Controls.TextBlock>("ReportText").Text = !saved ? "Сведения об ошибке остались в этом окне. Скопируй их перед закрытием и отправь в поддержку PRIME." : (failure.StatusMessage ?? "Он доступен, даже если приложение не запустилось. Сохрани копию и отправь её в поддержку PRIME.");
            Get<System.Windows.Shapes.Ellipse>("ReportDot").Fill = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(saved ? "#19D3A2" : "#E8A93A");
            var export = Get<System.Windows.Controls.Button>("Export");
            export.Content = saved ? "Сохранить отчёт" : "Скопировать сведения";
            export.Click += delegate
            {
                try
                {
                    if (saved)
                    {
                        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Текстовый отчёт (*.txt)|*.txt", FileName = "PRIME-setup-" + version + ".txt", AddExtension = true, OverwritePrompt = true };
                        if (dialog.ShowDialog(window) != true) { return; }
                        journal.Export(dialog.FileName);
                        Get<System.Windows.Controls.TextBlock>("Notice").Text = "Копия отчёта сохранена. Прикрепи её в поддержке PRIME.";
                    }
                    else
                    {
                        System.Windows.Clipboard.SetText(journal.Text);
                        Get<System.Windows.Controls.TextBlock>("Notice").Text = "Сведения скопированы. Вставь их в сообщение поддержке.";
                    }
                }
                catch (Exception ex) { journal.Write("export", ex.GetType().Name + ": " + ex.Message); Get<System.Windows.Controls.TextBox>("Report").Text = journal.Text; Get<System.Windows.Controls.Expander>("Details").IsExpanded = true; Get<System.Windows.Controls.TextBlock>("Notice").Text = "Не удалось сохранить или скопировать. Выдели текст в подробностях либо сохрани снимок окна."; }
            };
            Get<System.Windows.Controls.Button>("Close").Click += delegate { window.Close(); };
            Get<System.Windows.Controls.Button>("TitleClose").Click += delegate { window.Close(); };
            Get<System.Windows.Controls.Button>("Minimize").Click += delegate { window.WindowState = System.Windows.WindowState.Minimized; };
            Get<System.Windows.Controls.Border>("TitleBar").MouseLeftButtonDown += delegate (object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                if (e.OriginalSource is System.Windows.Controls.TextBlock || e.OriginalSource is System.Windows.Controls.Border) { window.DragMove(); }
            };
            window.KeyDown += delegate (object sender, System.Windows.Input.KeyEventArgs e)
            {
                if (e.Key == System.Windows.Input.Key.Escape) { window.Close(); }
            };
            window.ShowDialog();
        }
    }
}
