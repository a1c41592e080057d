/*
 * Drives a WPF install or uninstall wizard. Show checks the target, stage and backup paths, builds
 * the window from embedded XAML, wires the buttons and a crossfading background slideshow, then
 * blocks in ShowDialog and returns an exit code. Start runs InstallWorkflow or UninstallWorkflow
 * on a worker task, and each phase callback is marshalled back to the UI thread into Phase or
 * UninstallPhase, which switch pages and redraw the step indicators. The working, canCancel and
 * cancel fields are shared by the buttons, the Closing handler and the worker, which polls cancel
 * through a delegate. When a run ends, its result picks the wait page, the done page or closing,
 * and the finish buttons then launch the app, export the journal or go back to the welcome page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace JalteTec.Setup
{
    internal sealed class SetupWizard {
        /// <summary>
        /// All five are set once in the constructor. Show checks target, stage and backup against
        /// each other before any UI is built.
        /// </summary>
        private readonly SetupJournal journal; private readonly string stage, target, backup, version;
        private readonly bool automatic, uninstall;
        private bool automaticStarted;
        private CheckBox restoreChoice, keepChoice;
        /// <summary>
        /// working is true while Start has a run in progress. canCancel says whether the current
        /// phase may still be deferred. cancel is set on the UI thread and read by the worker
        /// through the delegate given to the workflow, so it is volatile.
        /// </summary>
        private Window window; private InstallResult result; private bool working, canCancel; private volatile bool cancel;
        /// <summary>
        /// launchFailed turns BtnErrClose into a report-export button after LaunchInstalled fails.
        /// </summary>
        private bool motionPaused, launchFailed;
        private int artIndex;
        /// <summary>
        /// art holds the two stacked rectangles used for crossfading. pictures holds only the
        /// images that loaded without error.
        /// </summary>
        private Rectangle[] art; private readonly List<ImageBrush> pictures = new List<ImageBrush>();
        private readonly DispatcherTimer slides = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6.5) };
        /// <summary>
        /// layer is the index (0 or 1) into art of the rectangle currently on top. fadeClock is
        /// non-null only while a crossfade runs.
        /// </summary>
        private int layer; private AnimationClock fadeClock;
        internal SetupWizard(SetupJournal journal, string stage, string target, string backup, string version, bool automatic = false, bool uninstall = false)
        { this.journal=journal; this.stage=stage; this.target=target; this.backup=backup; this.version=version; this.automatic=automatic; this.uninstall=uninstall; }
        /// <summary>
        /// Returns null when no element has that name or it is not of type T, so a mismatched name
        /// fails at the first member access.
        /// </summary>
        private T Get<T>(string name) where T:class { return window.FindName(name) as T; }
        private static Brush Brush(string hex) { return (Brush)new BrushConverter().ConvertFromString(hex); }
        internal int Show() {
            var program = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "JalteTec");
            // Refuses to run unless the target is exactly Program Files\JalteTec, the stage folder
            // sits beside it in the same parent, and the backup is the stage path plus
            // ".previous". This check runs before any window is built.
            if (!string.Equals(Path.GetFullPath(target), program, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetDirectoryName(Path.GetFullPath(stage)), Path.GetDirectoryName(program), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(backup, stage + ".previous", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unexpected installer paths");
            // The XAML is an embedded resource, not a file on disk. A missing resource leaves s
            // null, and StreamReader then throws.
            string xaml; using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SetupSupport.SetupWindow.xaml"))
            using (var r = new StreamReader(s)) xaml = r.ReadToEnd();
            var assets = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets");
            // The assets folder becomes a file URI with a trailing separator so relative font
            // references resolve inside it. It is XML-escaped because it is pasted into raw XAML
            // text.
            xaml = xaml.Replace("@FONTS@", System.Security.SecurityElement.Escape(new Uri(assets + Path.DirectorySeparatorChar).AbsoluteUri));
            window = (Window)XamlReader.Parse(xaml);
            // Caps the window at 928x612 and shrinks it to fit a smaller work area.
            window.Width = Math.Min(928, SystemParameters.WorkArea.Width); window.Height = Math.Min(612, SystemParameters.WorkArea.Height);
            Get<TextBlock>("TxtTopVer").Text = version;
            Get<TextBlock>("TxtPath").Text = target; var testBuild=version.IndexOf("-test.", StringComparison.OrdinalIgnoreCase)>=0;
            Get<TextBlock>("TxtKeep").Text=testBuild?"Настройки сохранятся · тестовая версия":"Настройки сохранятся";
            Get<TextBlock>("TxtChip").Text=testBuild?"Установка · тестовая версия":"Установка"; Get<TextBlock>("TxtDoneNote").Foreground=Brush("#8A8E94");
            Get<CheckBox>("ChkLaunch").Visibility=Visibility.Collapsed;
            // Retry on the wait page reuses Start, which resets the result and flags before a new
            // run.
            Get<Button>("BtnInstall").Click += (s,e)=>Start(); Get<Button>("BtnWaitRetry").Click += (s,e)=>Start();
            Get<Button>("BtnWaitLater").Click += (s,e)=>RequestClose(); Get<Button>("BtnWaitReport").Click += (s,e)=>Export();
            Get<Button>("BtnCancel").Click += (s,e)=>RequestClose(); Get<Button>("BtnClose").Click += (s,e)=>RequestClose();
            // This button changes role. After a successful install, after a failed launch, or at
            // any time during uninstall, it saves the report; otherwise it closes.
            Get<Button>("BtnErrClose").Click += (s,e)=> { if ((result?.Ok ?? false) || launchFailed || uninstall) Export(); else RequestClose(); }; Get<Button>("BtnMin").Click += (s,e)=>window.WindowState=WindowState.Minimized;
            // The Finish button's action depends on the last result. A successful uninstall closes
            // the window. An uninstall that allows retry clears the result and returns to the
            // welcome page. A successful install or a restored previous version launches the app.
            // Anything else exports the report.
            Get<Button>("BtnFinish").Click += (s,e)=>{ if(uninstall && (result?.Ok ?? false)) window.Close(); else if(uninstall && (result?.RetryAllowed ?? false)){ result=null; Page("PageWelcome"); Get<TextBlock>("TxtChip").Text="Удаление PRIME"; } else if((result?.Ok ?? false) || (result?.PreviousRestored ?? false))LaunchInstalled(); else Export(); };
            // Must run after the buttons are wired and before the window loads, because it
            // rewrites welcome-page content that Start later reads.
            if (uninstall) ConfigureUninstall();
            // Closing is refused while a run is active. If the phase is still cancellable, the
            // close request is turned into a cancel request instead.
            window.Closing += (s,e)=>{ if(working){e.Cancel=true;if(canCancel)cancel=true;} };
            window.KeyDown += (s,e)=>{ if(e.Key==Key.Escape)RequestClose(); };
            // Dragging starts only when the press lands on text, a grid or a path, so presses on
            // the top bar's buttons keep their click behavior.
            Get<Grid>("TopBar").MouseLeftButtonDown += (s,e)=>{ if(e.OriginalSource is TextBlock || e.OriginalSource is Grid || e.OriginalSource is System.Windows.Shapes.Path) window.DragMove(); };
            // The clip is rebuilt on every resize so the 13-pixel rounded corners follow the
            // current size.
            Get<Grid>("Root").SizeChanged += (s,e)=>Get<Grid>("Root").Clip=new RectangleGeometry(new Rect(0,0,Get<Grid>("Root").ActualWidth,Get<Grid>("Root").ActualHeight),13,13);
            art=new[]{Get<Rectangle>("Art1"),Get<Rectangle>("Art2")};
            // Each image is loaded on its own. A failure is logged and skipped, so the slideshow
            // uses whatever subset loaded.
            foreach(var name in new[]{"rust-scene-2.jpg","cs2-scene.jpg","rust-scene.jpg","rust-scene-3.jpg"})
                try { var source=new BitmapImage(); source.BeginInit(); source.CacheOption=BitmapCacheOption.OnLoad;
                    source.UriSource=new Uri(Path.Combine(assets,name)); source.DecodePixelWidth=1600; source.EndInit(); source.Freeze();
                    var brush=new ImageBrush(source) { Stretch=Stretch.UniformToFill }; brush.Freeze(); pictures.Add(brush); }
                catch(Exception e) { journal.Write("background", name+": "+e.GetType().Name); }
            // With no pictures, the NoArt fallback is shown. With exactly one, MotionEnabled stays
            // false, so it stays static.
            if(pictures.Count>0) { art[0].Fill=pictures[0]; art[0].Opacity=1; } else Get<Grid>("NoArt").Visibility=Visibility.Visible;
            slides.Tick+=(s,e)=>NextPicture();
            Get<Button>("BtnMotion").Click+=(s,e)=>{ motionPaused=!motionPaused; SyncMotion(); };
            window.StateChanged += (s,e)=>SyncMotion(); window.IsVisibleChanged += (s,e)=>SyncMotion();
            // The static system event is handled by queuing SyncMotion on the window's dispatcher.
            // The handler is kept in a variable so Closed can unsubscribe it.
            System.ComponentModel.PropertyChangedEventHandler systemChange=(s,e)=>window.Dispatcher.BeginInvoke(new Action(SyncMotion));
            SystemParameters.StaticPropertyChanged += systemChange;
            // automaticStarted makes the automatic run start at most once, even if Loaded is
            // raised again.
            window.Loaded+=(s,e)=>{ SyncMotion(); if(automatic && !automaticStarted){ automaticStarted=true; journal.Write("auto-update","Starting approved in-app update; normal elevation and preflight checks apply"); Start(); } };
            // Stops the timer, pauses any fade and detaches from the static event so it no longer
            // refers to a closed window.
            window.Closed+=(s,e)=>{ slides.Stop(); FreezeMotion(); SystemParameters.StaticPropertyChanged -= systemChange; };
            window.ShowDialog();
            // Exit codes: 0 means success, and ShownFailure (10) means a failure that was not a
            // cancel. 1 means cancelled or closed without ever finishing a run.
            return result?.Ok==true ? 0 : (result!=null && !result.Cancelled ? Program.ShownFailure : 1);
        }
        /// <summary>
        /// Animation runs only when the user has not paused it, the system allows client-area
        /// animation and is not in high contrast, the window is visible and not minimized, and at
        /// least two pictures exist.
        /// </summary>
        private bool MotionEnabled { get { return !motionPaused && SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast &&
            window.IsVisible && window.WindowState!=WindowState.Minimized && pictures.Count>1; } }
        private void FreezeMotion() { fadeClock?.Controller?.Pause(); }
        /// <summary>
        /// Always stops the timer first. A paused fade resumes from where it stopped; otherwise the
        /// timer restarts a full 6.5-second interval.
        /// </summary>
        private void SyncMotion() { slides.Stop(); Get<Button>("BtnMotion").Content=motionPaused?"▶":"Ⅱ";
            Get<Button>("BtnMotion").ToolTip=motionPaused?"Продолжить фон":"Пауза фона"; if(!MotionEnabled) { FreezeMotion(); return; }
            if(fadeClock!=null) fadeClock.Controller.Resume(); else slides.Start(); }
        private void NextPicture() {
            slides.Stop();
            if(!MotionEnabled) { SyncMotion(); return; }
            // A fade already in progress finishes first. The next slide is scheduled from the
            // Completed handler.
            if(fadeClock!=null) return;
            // Example with four pictures, layer 0 and artIndex 3: next is 1 and artIndex wraps to
            // 0. Art2 gets the first picture at opacity 0 on top of the fully opaque Art1.
            int outgoing=layer,next=1-layer; artIndex=(artIndex+1)%pictures.Count; art[next].Fill=pictures[artIndex]; art[next].Opacity=0; art[outgoing].Opacity=1;
            Panel.SetZIndex(art[next],1); Panel.SetZIndex(art[outgoing],0);
            var animation=new DoubleAnimation(0,1,TimeSpan.FromSeconds(2.4)) { EasingFunction=new SineEase { EasingMode=EasingMode.EaseInOut } };
            // layer flips to the incoming rectangle as soon as the fade starts.
            var clock=animation.CreateClock(); fadeClock=clock; layer=next;
            // A clock that is no longer current is ignored. Applying a null clock removes the
            // animation so the local Opacity values set here take effect. The timer restarts only
            // if motion is still allowed.
            clock.Completed+=(s,e)=> { if(fadeClock!=clock)return; art[next].ApplyAnimationClock(UIElement.OpacityProperty,null); art[next].Opacity=1; art[outgoing].Opacity=0; fadeClock=null; if(MotionEnabled)slides.Start(); };
            art[next].ApplyAnimationClock(UIElement.OpacityProperty,clock);
        }
        /// <summary>
        /// Exactly one of the four page grids is visible. The lead text shows only on the welcome
        /// page.
        /// </summary>
        private void Page(string name) { foreach(var p in new[]{"PageWelcome","PageProgress","PageWait","PageDone"}) Get<Grid>(p).Visibility=p==name?Visibility.Visible:Visibility.Collapsed; Get<TextBlock>("TxtLead").Visibility=name=="PageWelcome"?Visibility.Visible:Visibility.Collapsed; }
        /// <summary>
        /// During a run this only sets cancel when the phase allows it. An uncancellable phase
        /// ignores the request. Outside a run the window closes.
        /// </summary>
        private void RequestClose() { if(working){ if(canCancel){ cancel=true; Get<TextBlock>("TxtWaitBody").Text="Откладываем обновление. Текущие файлы остаются на месте."; } } else window.Close(); }
        private void Export() {
            try { var dlg=new SaveFileDialog{Filter="Текстовый отчёт (*.txt)|*.txt",FileName="PRIME-setup-"+version+".txt",AddExtension=true};
                // The report is written only if the user confirms the save dialog. Errors are
                // logged and reported with the journal's saved path, when it has one.
                if(dlg.ShowDialog(window)==true) journal.Export(dlg.FileName); }
            catch(Exception e){ journal.Write("export", e.GetType().Name); MessageBox.Show(window, "Не удалось сохранить отчёт. Журнал: " + (journal.SavedPath??"недоступен"), "JALTETEC"); }
        }
        private void LaunchInstalled() {
            // Does nothing unless the run succeeded or the previous version was restored.
            if(result?.Ok!=true && result?.PreviousRestored!=true) return;
            // Checks the installed package with PackageIntegrity before starting the executable. A
            // failed check throws so it follows the same path as a failed launch.
            try { string failure; if(!PackageIntegrity.Verify(target, out failure)) throw new IOException(failure);
                Process.Start(new ProcessStartInfo(Path.Combine(target,"JalteTec.exe")){UseShellExecute=true,WorkingDirectory=target}); window.Close(); }
            catch(Exception e){ journal.Write("launch", e.GetType().Name); launchFailed=true; Get<TextBlock>("TxtDoneNote").Text="Приложение не открылось. Отчёт доступен через кнопку ниже."; Get<TextBlock>("TxtDoneNote").Visibility=Visibility.Visible; Get<Button>("BtnErrClose").Content="Сохранить отчёт"; Get<Button>("BtnErrClose").Visibility=Visibility.Visible; }
        }
        /// <summary>
        /// async void: it is only called from button handlers and the Loaded event. Every exception
        /// from a workflow is caught below and turned into a failed result.
        /// </summary>
        private async void Start() {
            // Re-entry is blocked while a run is active. The flags and result are reset before a
            // new attempt.
            if(working) return; working=true; cancel=false; canCancel=true; result=null;
            Get<Button>("BtnInstall").IsEnabled=false; Get<Button>("BtnWaitRetry").Visibility=Visibility.Collapsed; Get<Button>("BtnWaitReport").Visibility=Visibility.Collapsed;
            try {
                journal.Write("preflight","Elevated=" + new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator));
                var operations = new WindowsInstallOperations(journal, stage, target, backup, version);
                // The checkbox states are read here on the UI thread, because WPF controls cannot
                // be read from the worker task.
                if (uninstall) { bool restore=restoreChoice.IsChecked==true, keep=keepChoice.IsChecked==true;
                    // Dispatcher.Invoke is synchronous, so the workflow waits at each phase until
                    // the UI has been updated.
                    result = await Task.Run(() => UninstallWorkflow.Execute(new WindowsUninstallOperations(journal,stage,target,version),restore,keep,phase => window.Dispatcher.Invoke(new Action(() => UninstallPhase(phase))),() => cancel)); }
                else result = await Task.Run(() => new InstallWorkflow(operations, phase => window.Dispatcher.Invoke(new Action(() => Phase(phase))), stage, target).Execute(() => cancel));
            } catch(Exception e) {
                var native = e as System.ComponentModel.Win32Exception;
                journal.Write("setup", e.GetType().Name + "; native=" + (native != null ? native.NativeErrorCode.ToString() : "unknown"));
                // Exceptions outside the workflow become a failure result. A Win32 error code is
                // passed to SetupFailure when one exists.
                result = new InstallResult { Failure = SetupFailure.From("setup", native == null ? null : (int?)native.NativeErrorCode) };
            } finally { working=false; canCancel=false; Get<Button>("BtnInstall").IsEnabled=true; Get<Button>("BtnClose").IsEnabled=true; }
            if(uninstall){FinishUninstall();return;}
            // A cancelled install closes at once. Show then returns 1, because Cancelled is set.
            if(result.Cancelled) { journal.Write("cancel","Deferred before replacement"); window.Close(); return; }
            // A retryable failure stays on the wait page with Retry, Later and Report enabled. The
            // state line depends on whether the failure kind is busy.
            if(result.RetryAllowed) { Page("PageWait"); Get<TextBlock>("TxtWaitState").Text=result.Failure.Kind=="busy"?"PRIME ещё работает":"Проверка не завершена"; Get<TextBlock>("TxtWaitTitle").Text=result.Failure.Title; Get<TextBlock>("TxtWaitBody").Text=result.Failure.Message; Get<TextBlock>("TxtChip").Text="Ожидаем завершения PRIME"; Get<Button>("BtnWaitRetry").Visibility=Visibility.Visible; Get<Button>("BtnWaitLater").Content="Позже"; Get<Button>("BtnWaitLater").Margin=new Thickness(10,0,0,0); Get<Button>("BtnWaitReport").Visibility=Visibility.Visible; Get<Button>("BtnWaitLater").IsEnabled=true; return; }
            Page("PageDone"); bool ok=result.Ok;
            Get<TextBlock>("TxtChip").Text=ok?"Готово":"Установка не завершена"; Get<TextBlock>("TxtDoneTitle").Text=ok?"Установлено":result.Failure.Title;
            Get<TextBlock>("TxtDoneText").Text=ok?"JALTETEC готов к запуску.\nТвои настройки сохранены.":result.Failure.Message;
            // On failure the note is the status title plus a line about the report. Trim drops the
            // leading line break when the status title is empty.
            Get<TextBlock>("TxtDoneNote").Text=ok?(version.IndexOf("-test.",StringComparison.OrdinalIgnoreCase)>=0?"Тестовая сборка. Проверка на Windows продолжается.":"Ветка обновлений и настройки сохранены."):(result.Failure.StatusTitle+"\nОтчёт доступен даже без запуска приложения.").Trim(); Get<TextBlock>("TxtDoneNote").Visibility=Visibility.Visible;
            // A failure recolors the ring, icon and chip with the failure color and swaps in the
            // failure icon geometry.
            if(!ok){ journal.Write("failure","kind="+result.Failure.Kind); Get<System.Windows.Shapes.Shape>("DoneRing").Stroke=Brush("#F0435A"); Get<System.Windows.Shapes.Shape>("DoneIcon").Stroke=Brush("#F0435A"); Get<System.Windows.Shapes.Path>("DoneIcon").Data=System.Windows.Media.Geometry.Parse("M17,17 L35,35 M35,17 L17,35"); Get<System.Windows.Shapes.Shape>("ChipDot").Fill=Brush("#F0435A"); Get<TextBlock>("TxtChip").Foreground=Brush("#F0435A"); Get<Border>("ChipBox").Background=Brush("#1FF0435A");
                // If the previous version was restored, Finish becomes a primary launch button.
                // Otherwise it saves the report.
                Get<Button>("BtnFinish").Content=result.PreviousRestored?"Открыть прежний PRIME":"Сохранить отчёт"; Get<Button>("BtnFinish").Style=(Style)window.FindResource(result.PreviousRestored?"Primary":"Ghost"); Get<Button>("BtnErrClose").Visibility=Visibility.Visible;
                // A restored previous version overrides the failure styling with the success color
                // and a different icon.
                if(result.PreviousRestored){ Get<System.Windows.Shapes.Shape>("DoneRing").Stroke=Brush("#19D3A2"); Get<System.Windows.Shapes.Shape>("DoneIcon").Stroke=Brush("#19D3A2"); Get<System.Windows.Shapes.Path>("DoneIcon").Data=System.Windows.Media.Geometry.Parse("M20,15 L13,23 L20,31 M13,23 L29,23 C39,23 39,35 34,37"); Get<TextBlock>("TxtChip").Text="Прежняя версия восстановлена"; Get<System.Windows.Shapes.Shape>("ChipDot").Fill=Brush("#19D3A2"); Get<TextBlock>("TxtChip").Foreground=Brush("#19D3A2"); Get<Border>("ChipBox").Background=Brush("#1F19D3A2"); }
            } else if(automatic) { LaunchInstalled(); }
        }
        private void ConfigureUninstall(){Get<TextBlock>("TxtChip").Text="Удаление PRIME";Get<TextBlock>("TxtLead").Text="Завершим компоненты PRIME и удалим программу. Игры, Telegram и облачный профиль останутся.";
            // Depends on the XAML layout. The first child of PageWelcome must be a StackPanel
            // whose first child is a StackPanel, or these casts throw.
            var panel=(StackPanel)((StackPanel)Get<Grid>("PageWelcome").Children[0]).Children[0]; panel.Children.Clear();
            // Both choices default to checked. Start and FinishUninstall read them.
            restoreChoice=new CheckBox{Content="Вернуть изменения Windows и игр по журналу PRIME",IsChecked=true,FontSize=14,Foreground=Brush("#EDEEF0"),Margin=new Thickness(0,0,0,12)};
            keepChoice=new CheckBox{Content="Сохранить резервные копии и отчёт в Документы / PRIME",IsChecked=true,FontSize=14,Foreground=Brush("#EDEEF0"),Margin=new Thickness(0,0,0,12)};
            panel.Children.Add(restoreChoice); panel.Children.Add(keepChoice); panel.Children.Add(new TextBlock{Text="Данные входа очищаются для текущей учётной записи Windows. Если откат не получится, удаление остановится.",TextWrapping=TextWrapping.Wrap,Foreground=Brush("#A6A9AE"),FontSize=13});
            Get<Button>("BtnInstall").Content="Удалить PRIME";Get<TextBlock>("TxtKeep").Text="Профиль и подписка сохранятся";}
        /// <summary>
        /// Runs Phase first for logging and button state, then narrows canCancel to verify and
        /// close. It forces the progress page even for close, which Phase would send to the wait
        /// page.
        /// </summary>
        private void UninstallPhase(string phase){Phase(phase);canCancel=phase=="verify"||phase=="close";Page("PageProgress");Get<TextBlock>("TxtChip").Text="Удаление PRIME";
            // An unknown phase maps to the last step name. The install path maps unknown phases to
            // the first.
            string[] steps={"verify","close","uninstall-cleanup","uninstall-files","complete"};string[] names={"Проверяем помощник и состояние ПК","Завершаем PRIME","Возвращаем настройки и очищаем компоненты","Удаляем файлы PRIME","Завершаем удаление"};int index=Array.IndexOf(steps,phase);if(index<0)index=steps.Length-1;
            Get<TextBlock>("TxtStep").Text=names[index];Get<TextBlock>("TxtTip").Text="Не закрывай окно до завершения. При ошибке сохраним отчёт.";
            // The install step list and progress cells are cleared, so uninstall shows only the
            // step name and tip.
            Get<StackPanel>("Steps").Children.Clear();Get<System.Windows.Controls.Primitives.UniformGrid>("BarCells").Children.Clear();}
        /// <summary>
        /// A cancelled uninstall closes the window. Show then returns 1, as for an install.
        /// </summary>
        private void FinishUninstall(){if(result.Cancelled){window.Close();return;}Page("PageDone");bool ok=result.Ok;Get<TextBlock>("TxtChip").Text=ok?"Готово":"Удаление не завершено";
            Get<TextBlock>("TxtDoneTitle").Text=ok?"PRIME удалён":result.Failure.Title;Get<TextBlock>("TxtDoneText").Text=ok?(restoreChoice.IsChecked==true?"Настройки возвращены. Компоненты и данные входа текущей учётной записи удалены.":"Настройки оставлены по твоему выбору. Компоненты и данные входа текущей учётной записи удалены."):result.Failure.Message;
            if(!ok)journal.Write("uninstall-failed",result.Failure.StatusMessage);
            Get<TextBlock>("TxtDoneNote").Text=ok?(keepChoice.IsChecked==true?"Резервные копии и отчёт — в Документы / PRIME.":"Профиль, подписка, игры и сохранения остались."):"Оставшиеся файлы и резервные копии сохранены. Передай отчёт в поддержку PRIME.";Get<TextBlock>("TxtDoneNote").Visibility=Visibility.Visible;
            // After an uninstall, BtnErrClose always exports (see its handler). Finish closes on
            // success or returns to the welcome page when retry is allowed.
            Get<Button>("BtnFinish").Content=ok?"Готово":"Вернуться к удалению";Get<Button>("BtnErrClose").Content="Сохранить отчёт";Get<Button>("BtnErrClose").Visibility=Visibility.Visible;
            if(!ok){Get<System.Windows.Shapes.Shape>("DoneRing").Stroke=Brush("#F0435A");Get<System.Windows.Shapes.Shape>("DoneIcon").Stroke=Brush("#F0435A");Get<System.Windows.Shapes.Path>("DoneIcon").Data=System.Windows.Media.Geometry.Parse("M17,17 L35,35 M35,17 L17,35");}
            // When keep is checked, a timestamped copy of the journal goes to a subfolder of
            // Documents. If that fails, the note asks the user to save the report manually.
            if(keepChoice.IsChecked==true){try{string docs=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),"PRIME");Directory.CreateDirectory(docs);journal.Export(Path.Combine(docs,"PRIME-uninstall-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".txt"));}catch(Exception e){journal.Write("report-export",e.Message);Get<TextBlock>("TxtDoneNote").Text="Не удалось сохранить копию отчёта в Документы. Нажми «Сохранить отчёт».";}}}
        /// <summary>
        /// Every phase is logged. Only verify, close and wait let the user defer, and the close
        /// buttons are enabled to match.
        /// </summary>
        private void Phase(string phase){journal.Write(phase,"Starting stage");canCancel=phase=="verify"||phase=="close"||phase=="wait";
            Get<Button>("BtnClose").IsEnabled=canCancel;Get<Button>("BtnWaitLater").IsEnabled=canCancel;
            // close and wait show the wait page with a defer button and return before the progress
            // page is drawn.
            if(phase=="close"||phase=="wait"){Page("PageWait");Get<TextBlock>("TxtChip").Text="Подготовка обновления";Get<TextBlock>("TxtWaitState").Text="Ждём завершения PRIME";Get<TextBlock>("TxtWaitTitle").Text="Подготавливаем обновление";
                Get<TextBlock>("TxtWaitBody").Text="Ожидаем завершения приложения и его фоновых компонентов.\nФайлы текущей версии пока не меняем.";Get<Button>("BtnWaitLater").Content="Отложить обновление";Get<Button>("BtnWaitLater").Margin=new Thickness(0);return;}
            Page("PageProgress");
            // An unknown phase maps to index 0. Index 6 (rollback) is past the four groups, so
            // every group shows as done.
            string[] steps={"verify","move-files","configure","verify-final","register","complete","rollback"};string[] names={"Проверяем пакет","Сохраняем предыдущую версию","Настраиваем приложение","Проверяем установленную версию","Завершаем установку","Готово","Возвращаем предыдущую версию"};int index=Array.IndexOf(steps,phase);if(index<0)index=0;
            Get<TextBlock>("TxtStep").Text=names[index];Get<TextBlock>("TxtDetail").Text="JALTETEC · "+version;Get<TextBlock>("TxtChip").Text="Установка";Get<TextBlock>("TxtPct").Visibility=Visibility.Collapsed;
            Get<TextBlock>("TxtTip").Text=canCancel?"Проверка перед заменой файлов.":"Не закрывай установщик. Настройки сохранятся.";
            var list=Get<StackPanel>("Steps");list.Children.Clear();string[] groups={"Подготовка","Сохранение текущей версии","Установка и настройка","Проверка и завершение"};
            // Groups before the current index get a check mark. The current group and earlier ones
            // use the bright text color.
            for(int i=0;i<4;i++)list.Children.Add(new TextBlock{Text=(i<index?"✓  ":"○  ")+groups[i],FontSize=14,Foreground=Brush(i<=index?"#EDEEF0":"#8A8E94"),Margin=new Thickness(0,0,0,10)});
            var cells=Get<System.Windows.Controls.Primitives.UniformGrid>("BarCells");cells.Children.Clear();
            // (index+1)*8 of the 50 cells are filled. For configure (index 2) that is 24. For
            // complete (5) it is 48. Rollback gives 56, so all cells are filled.
            for(int i=0;i<50;i++)cells.Children.Add(new Rectangle{Fill=Brush(i<(index+1)*8?"#19D3A2":"#2C2F34"),Margin=new Thickness(0,0,3,0)});}
    }
}
