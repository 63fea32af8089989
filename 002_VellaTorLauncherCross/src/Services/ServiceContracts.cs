namespace VellaTor.Launcher.Cross.Services;

/// <summary>Window layout state kept between runs: sidebar, log panel, theme.</summary>
public interface IUiStateService
{
    bool SidebarCollapsed { get; set; }

    bool LogsExpanded { get; set; }

    string Theme { get; set; }

    Task SaveAsync();

    /// <summary>Reads the kept state back; state held only in memory has nothing to read.</summary>
    Task LoadAsync() => Task.CompletedTask;
}

/// <summary>
/// The app's service registry: the application registers its singletons at start, view models
/// built by XAML (parameterless constructors) resolve them here.
/// </summary>
public static class ServiceLocator
{
    private static readonly Dictionary<Type, object> Services = new();
    private static readonly object Gate = new();

    public static void Register<T>(T service) where T : class
    {
        ArgumentNullException.ThrowIfNull(service);
        lock (Gate) Services[typeof(T)] = service;
    }

    /// <summary>The registered <typeparamref name="T"/>; throws when none was registered.</summary>
    public static T Get<T>() where T : class
        => GetOptional<T>() ?? throw new InvalidOperationException(typeof(T).Name + " is not registered.");

    public static T? GetOptional<T>() where T : class
    {
        lock (Gate) return Services.TryGetValue(typeof(T), out var service) ? (T)service : null;
    }
}
