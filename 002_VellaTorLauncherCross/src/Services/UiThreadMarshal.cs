using Avalonia.Threading;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Runs a delegate on Avalonia's UI thread, marshalling the call when invoked
/// from another thread.
/// </summary>
internal static class UiThreadMarshal
{
    internal static T Run<T>(Func<T> action) =>
        Dispatcher.UIThread.CheckAccess()
            ? action()
            : Dispatcher.UIThread.Invoke(action);

    internal static Task<T> RunAsync<T>(Func<Task<T>> action) =>
        Dispatcher.UIThread.CheckAccess()
            ? action()
            : Dispatcher.UIThread.InvokeAsync(action);
}
