/*
 * A WPF window that backs up a Minecraft server folder into a chosen destination. The user picks
 * the destination, the backup type and a retention period. Backup Now sends "save-all" through the
 * command callback and pauses briefly. It then writes either one timestamped zip or one
 * timestamped folder copy, and afterwards deletes older "paper-" entries according to the
 * retention choice. Both backup types read their file list from Files, which skips lock and cache
 * files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace Bravidor.MinecraftServerMods;

public sealed class ServerBackupsWindow : DarkTemplateWindow
{
    private readonly string _serverFolder;
    /// <summary>
    /// Callback that receives server console command text; BackupAsync uses it only to send
    /// "save-all".
    /// </summary>
    private readonly Action<string> _command;
    private readonly TextBox _destination = new();
    private readonly ComboBox _type = new();
    private readonly ComboBox _retention = new();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };

    public ServerBackupsWindow(string serverFolder,Action<string> command)
    {
        _serverFolder=serverFolder; _command=command;
        Title="Minecraft Server Backups"; Width=760; Height=430; MinWidth=640; MinHeight=360;
        WindowStartupLocation=WindowStartupLocation.CenterOwner;
        _destination.Text=Path.Combine(BravidorPaths.Backups,"Minecraft Servers");
        _type.Items.Add("Incremental"); _type.Items.Add("Full"); _type.SelectedIndex=0;
        // Purge parses these labels: the second space-separated word must be an integer number of
        // days, and the exact text "Never purge" disables deletion.
        foreach (var item in new[]{"Keep 30 days","Keep 60 days","Keep 90 days","Never purge"}) _retention.Items.Add(item);
        _retention.SelectedIndex=0;
        var panel=new StackPanel{Margin=new Thickness(22)};
        panel.Children.Add(new TextBlock{Text="SERVER BACKUPS",FontSize=25,FontWeight=FontWeights.Bold});
        panel.Children.Add(new TextBlock{Text="Create and manage recoverable backups for this Paper server.",Margin=new Thickness(0,4,0,14)});
        panel.Children.Add(Labeled("Destination folder",_destination));
        panel.Children.Add(Labeled("Backup type",_type));
        panel.Children.Add(Labeled("Retention",_retention));
        var actions=new WrapPanel();
        actions.Children.Add(ActionButton("Choose Folder",Choose));
        // BackupAsync catches its own exceptions, so this async void handler reports failures
        // through the status text instead of letting them escape.
        actions.Children.Add(ActionButton("Backup Now",async(_,_)=>await BackupAsync()));
        actions.Children.Add(ActionButton("View Backups",(_,_)=>Open(_destination.Text)));
        panel.Children.Add(actions);
        _status.Margin=new Thickness(4,12,4,0); panel.Children.Add(_status);
        Content=panel; ThemeService.ApplyWindow(this);
    }
    private static FrameworkElement Labeled(string label,System.Windows.Controls.Control control)
    {
        var panel=new StackPanel{Margin=new Thickness(0,5,0,5)};
        panel.Children.Add(new TextBlock{Text=label}); control.Margin=new Thickness(0,4,0,0); panel.Children.Add(control);
        return panel;
    }
    private static Button ActionButton(string text,RoutedEventHandler click){var b=new Button{Content=text,MinWidth=150,Margin=new Thickness(4)};b.Click+=click;return b;}
    private void Choose(object sender,RoutedEventArgs e)
    {
        using var dialog=new WinForms.FolderBrowserDialog{Description="Choose server backup destination",SelectedPath=_destination.Text,ShowNewFolderButton=true};
        if(dialog.ShowDialog()==WinForms.DialogResult.OK) _destination.Text=dialog.SelectedPath;
    }
    private async Task BackupAsync()
    {
        try
        {
            // The 750 ms pause gives the server time to act on save-all before any world files are
            // read.
            _command("save-all"); await Task.Delay(750);
            var destination=_destination.Text.Trim(); Directory.CreateDirectory(destination);
            // The yyyyMMdd-HHmmss format makes backup names sort in time order as plain text.
            var stamp=DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // A null selection becomes "", which is not "Full", so the folder-copy branch runs.
            if((_type.SelectedItem?.ToString()??"")=="Full")
            {
                var zip=Path.Combine(destination,$"paper-full-{stamp}.zip");
                await Task.Run(()=>CreateZip(_serverFolder,zip));
                _status.Text="Full backup completed: "+zip;
            }
            else
            {
                var target=Path.Combine(destination,$"paper-incremental-{stamp}");
                await Task.Run(()=>CopyAll(_serverFolder,target));
                _status.Text="Incremental snapshot completed: "+target;
            }
            // Purge runs only after a backup succeeds; if the backup throws, the catch skips
            // retention.
            Purge(destination);
        }
        catch(Exception ex){_status.Text="Backup failed: "+ex.Message;}
    }
    private static void CreateZip(string source,string destination)
    {
        using var archive=ZipFile.Open(destination,ZipArchiveMode.Create);
        foreach(var file in Files(source))
        {
            // Entry names are paths relative to the server folder, with backslashes changed to
            // forward slashes to match zip convention.
            var entry=archive.CreateEntry(Path.GetRelativePath(source,file).Replace('\\','/'),CompressionLevel.Fastest);
            // Sharing Write and Delete lets files still held open by a running server be read
            // instead of failing with a sharing violation.
            using var input=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete);
            using var output=entry.Open(); input.CopyTo(output);
        }
    }
    private static void CopyAll(string source,string destination)
    {
        foreach(var file in Files(source))
        {
            var target=Path.Combine(destination,Path.GetRelativePath(source,file));
            // Each file's parent folder is created first, so nested world folders appear in the
            // copy as they are reached.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var input=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete);
            using var output=File.Create(target); input.CopyTo(output);
        }
    }
    /// <summary>
    /// Enumerates full paths recursively. It drops every file named session.lock and every path
    /// containing a "cache" directory segment at any depth, matched case-insensitively.
    /// </summary>
    private static IEnumerable<string> Files(string source)=>Directory.EnumerateFiles(source,"*",SearchOption.AllDirectories)
        .Where(file=>!Path.GetFileName(file).Equals("session.lock",StringComparison.OrdinalIgnoreCase)&&
            !file.Contains(Path.DirectorySeparatorChar+"cache"+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase));
    private void Purge(string folder)
    {
        var retention=(_retention.SelectedItem?.ToString()??"Never purge");
        if(retention=="Never purge")return;
        // For example, "Keep 30 days" splits into Keep, 30 and days, so days becomes 30.
        int days=int.Parse(retention.Split(' ')[1]);
        // Only top-level entries whose names start with "paper-" are considered, and a folder's
        // age comes from its own last-write time. A failed delete is logged and the loop
        // continues.
        foreach(var item in Directory.EnumerateFileSystemEntries(folder,"paper-*"))
            if(File.GetLastWriteTime(item)<DateTime.Now.AddDays(-days))
                try{if(Directory.Exists(item))Directory.Delete(item,true);else File.Delete(item);}
                catch(Exception ex){Trace.TraceWarning($"Minecraft backup retention could not remove {item}: {ex.Message}");}
    }
    /// <summary>
    /// The folder is created first so that shell-opening it works even before any backup exists.
    /// </summary>
    private static void Open(string folder){Directory.CreateDirectory(folder);Process.Start(new ProcessStartInfo(folder){UseShellExecute=true});}
}
