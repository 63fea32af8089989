// Stand-in for the remote relay server, which is not part of this product: small helpers the route files share.
namespace RelayServer;

public static class RouteHelpers
{
    /// <summary>A signed-in caller that names its device; otherwise <paramref name="fail"/> is the 401 device_required answer.</summary>
    public static bool TryDevice(this RelayState s, HttpContext ctx, out Principal p, out IResult fail)
    {
        if (!s.TryUser(ctx, null, out p, out fail)) return false;
        if (p.DeviceId is not null) return true;
        fail = Auth.Error(401, "device_required", "This call needs a signed-in device.");
        return false;
    }
}
