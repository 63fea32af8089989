/*
 * Holds the current app route and raises RouteChanged only when NavigateTo receives a route
 * different from the current one.
 */
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

public sealed class NavigationService : INavigationService
{
    public AppRoute CurrentRoute { get; private set; }
    public event EventHandler<AppRoute>? RouteChanged;
    public void NavigateTo(AppRoute route)
    {
        if (CurrentRoute == route) return;
        CurrentRoute = route;
        RouteChanged?.Invoke(this, route);
    }
}
