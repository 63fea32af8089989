namespace VellaTor.Launcher.Cross.Services;

public static class TransientNetworkError
{
    public static bool Is(Exception? ex) =>
        IsTransientType(ex) || IsTransientType(ex?.InnerException);

    private static bool IsTransientType(Exception? ex) =>
        ex is TaskCanceledException or OperationCanceledException or TimeoutException
        or HttpRequestException or IOException;
}
