namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>A page of the shell, by its route key ("home", "folders", "devices", ...).</summary>
public readonly record struct AppRoute(string Name)
{
    public override string ToString() => Name;
}

/// <summary>Which page the shell shows, and the signal when that changes.</summary>
public interface INavigationService
{
    AppRoute CurrentRoute { get; }

    event EventHandler<AppRoute>? RouteChanged;

    void NavigateTo(AppRoute route);
}
