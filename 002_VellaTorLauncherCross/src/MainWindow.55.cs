using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;
using QRCoder;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
}
