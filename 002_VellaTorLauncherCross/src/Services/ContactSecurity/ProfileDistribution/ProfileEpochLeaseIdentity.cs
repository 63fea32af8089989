using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Services.ContactSecurity.ProfileDistribution;

/// <summary>The profile a lease was taken on and the custody folder identity seen under it.</summary>
internal sealed record ProfileEpochLeaseIdentity(string Profile, MacCustodyDirectoryIdentity? Directory);
