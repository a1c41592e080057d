using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace JalteTec.Engine
{
    /// <summary>
    /// The UI's start: one window listing the engine's processes, with the engine beside it
    /// started by EngineUiRuntime when it does not answer.
    /// </summary>
    internal static class App
    {
        const string Layout = @"<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
    Title='JALTETEC · процессы' Width='900' Height='600' Background='#121417' Foreground='#EDEEF0'>
  <DockPanel Margin='12'>
    <StackPanel DockPanel.Dock='Top' Orientation='Horizontal' Margin='0,0,0,10'>
      <Button x:Name='Pause' Padding='14,6' Content='Пауза'/>
      <Button x:Name='Retry' Padding='14,6' Margin='8,0,0,0' Content='Повторить'/>
      <TextBlock x:Name='State' Margin='14,0,0,0' VerticalAlignment='Center' Foreground='#8A8E94'/>
    </StackPanel>
    <StackPanel DockPanel.Dock='Bottom' Orientation='Horizontal' Margin='0,10,0,0'>
      <ComboBox x:Name='Mode' Width='150' SelectedIndex='0'>
        <ComboBoxItem Tag='game'>Во время игры</ComboBoxItem>
        <ComboBoxItem Tag='always'>Всегда</ComboBoxItem>
      </ComboBox>
      <ComboBox x:Name='Action' Width='170' Margin='8,0,0,0' SelectedIndex='0'>
        <ComboBoxItem Tag='priority'>Понизить приоритет</ComboBoxItem>
        <ComboBoxItem Tag='eco'>Режим эффективности</ComboBoxItem>
      </ComboBox>
      <Button x:Name='Add' Padding='14,6' Margin='8,0,0,0' Content='Задать правило'/>
      <Button x:Name='Remove' Padding='14,6' Margin='8,0,0,0' Content='Удалить правило'/>
    </StackPanel>
    <TextBlock x:Name='Error' DockPanel.Dock='Bottom' TextWrapping='Wrap' Foreground='#E8A93A' Margin='0,8,0,0'/>
    <ListView x:Name='Rows' Background='#181A1E' Foreground='#EDEEF0'>
      <ListView.View>
        <GridView>
          <GridViewColumn Width='36'><GridViewColumn.CellTemplate><DataTemplate><Image Source='{Binding Icon}' Width='24' Height='24'/></DataTemplate></GridViewColumn.CellTemplate></GridViewColumn>
          <GridViewColumn Header='Программа' Width='200' DisplayMemberBinding='{Binding Name}'/>
          <GridViewColumn Header='ЦП, %' Width='70' DisplayMemberBinding='{Binding Cpu}'/>
          <GridViewColumn Header='Память, МБ' Width='90' DisplayMemberBinding='{Binding MemoryMb}'/>
          <GridViewColumn Header='Правило' Width='220'><GridViewColumn.CellTemplate><DataTemplate><TextBlock Text='{Binding RuleText}' Foreground='{Binding RuleBrush}'/></DataTemplate></GridViewColumn.CellTemplate></GridViewColumn>
          <GridViewColumn Header='Состояние' Width='220' DisplayMemberBinding='{Binding Subtitle}'/>
        </GridView>
      </ListView.View>
    </ListView>
  </DockPanel>
</Window>";

        static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        { { "game", "Во время игры" }, { "always", "Всегда" }, { "off", "Выключено" }, { "priority", "приоритет" }, { "eco", "эффективность" }, { "cpusets", "наборы ЦП" } };

        [STAThread]
        static void Main()
        {
            var window = (Window)XamlReader.Parse(Layout);
            T Get<T>(string name) where T : class { return window.FindName(name) as T; }
            var rows = new ObservableCollection<ApplicationRow>();
            // IconStore answers null at once past 128 waiting jobs, so at most 128 rows wait for their icon;
            // a row not asked yet is asked on a later refresh, and every row is asked once.
            var asked = new HashSet<ApplicationRow>();
            int waiting = 0;
            var list = Get<ListView>("Rows"); list.ItemsSource = rows;
            Func<ApplicationRow> selected = () => list.SelectedItem as ApplicationRow;
            string Tag(string name) { return (string)((ComboBoxItem)Get<ComboBox>(name).SelectedItem).Tag; }

            Action show = () =>
            {
                var current = EngineUiRuntime.Current;
                Get<TextBlock>("Error").Text = EngineUiRuntime.Error ?? "";
                Get<Button>("Pause").Content = current != null && current.Paused ? "Продолжить" : "Пауза";
                Get<TextBlock>("State").Text = current == null ? "Нет сведений от движка" : (current.GameRunning ? "Игра запущена · " : "") + "ЦП " + current.SystemCpu + " % · скан " + current.ScanMs + " мс";
                var row = selected();
                bool idle = current != null && !EngineUiRuntime.CommandPending;
                Get<Button>("Pause").IsEnabled = idle;
                Get<Button>("Add").IsEnabled = idle && row != null && row.CanManage;
                Get<Button>("Remove").IsEnabled = idle && row != null && row.HasRule;
                if (current == null || current.Processes == null) return;
                var rules = current.Rules ?? new List<Rule>();
                var keep = new HashSet<string>();
                foreach (var process in current.Processes)
                {
                    var key = process.Pid + ":" + process.Started;
                    keep.Add(key);
                    var item = rows.FirstOrDefault(r => r.Key == key);
                    if (item == null)
                    {
                        item = new ApplicationRow { Key = key, Path = process.Path, Name = process.Name };
                        rows.Add(item);
                    }
                    if (waiting < 128 && asked.Add(item))
                    {
                        waiting++;
                        var filled = item;
                        IconStore.Get(process.Path).ContinueWith(icon => { waiting--; filled.Icon = icon.Result; filled.Changed(); }, TaskScheduler.FromCurrentSynchronizationContext());
                    }
                    var rule = rules.FirstOrDefault(r => string.Equals(Path.GetFullPath(r.Path), Path.GetFullPath(process.Path), StringComparison.OrdinalIgnoreCase));
                    item.Cpu = process.Cpu; item.MemoryMb = Math.Round(process.PrivateBytes / 1048576.0, 1);
                    item.CanManage = process.CanManage; item.Game = process.Game; item.Applied = process.Applied; item.HasRule = rule != null;
                    item.RuleText = rule == null ? "Нет правила" : rule.ValidationError ?? Names[rule.Mode] + " · " + Names[rule.Action];
                    item.RuleBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(rule == null || rule.Mode == "off" ? "#8A8E94" : rule.ValidationError != null ? "#E8A93A" : "#19D3A2"));
                    item.Subtitle = item.Game ? "Игра" : !item.CanManage ? process.Reason : item.Applied ? "Изменено движком" : "";
                    item.Changed();
                }
                foreach (var gone in rows.Where(r => !keep.Contains(r.Key)).ToList()) { rows.Remove(gone); asked.Remove(gone); }
            };

            EngineUiRuntime.Changed += delegate { show(); };
            list.SelectionChanged += delegate { show(); };
            Get<Button>("Retry").Click += delegate { EngineUiRuntime.Retry(); };
            Get<Button>("Pause").Click += delegate { EngineUiRuntime.Send(new Request { Command = "pause", Paused = !EngineUiRuntime.Current.Paused }, null); };
            Get<Button>("Add").Click += delegate { EngineUiRuntime.Send(new Request { Command = "upsert", Rule = new Rule { Path = selected().Path, Mode = Tag("Mode"), Action = Tag("Action") } }, null); };
            Get<Button>("Remove").Click += delegate { EngineUiRuntime.Send(new Request { Command = "delete", Path = selected().Path }, null); };
            window.Loaded += delegate
            {
                EngineUiRuntime.ListVisible = true;
                EngineUiRuntime.Start(window, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JalteTec.Engine.exe"));
                show();
            };
            new Application().Run(window);
        }
    }
}
