/*
 * Declares the launcher's shared enumerations: the kinds of launcher item, the commands offered by
 * the tray menu, and the edges a window can dock to.
 */
using System.IO.Compression;
using System.IO.Packaging;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks.Dataflow;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Shell;
namespace AppSphere
{
    public enum LauncherItemKind { Shortcut, Executable, Url, Folder, ShellLocation }
    public enum TrayMenuCommand { OpenLauncher, AddApplications, Settings, Backup, CheckUpdates, Reimport, LockPosition, Startup, Exit, Undo, Redo }
    public enum DockEdge { None, Left, Right }
}
