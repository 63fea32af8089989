using VellaTor.Agent;
using VellaTor.Core.Folders;
using Xunit;

namespace VellaTor.Tests.Agent;

/// <summary>A member made a reader and then an editor again: the launcher's role handoff lifts reader mode at the next mutation lease.</summary>
public sealed class ReaderModeRoleReturnTests
{
    [Fact]
    public void A_lease_taken_after_the_handoff_turns_back_to_editor_is_authorized()
    {
        var handoff = Path.Combine(Directory.CreateTempSubdirectory().FullName, "role.json");
        Assert.True(FolderRoleHandoff.TryWrite(handoff, "f1", "u1", "viewer"));
        AgentReaderMode.Configure("f1", "u1", handoff, "viewer");
        using (var reading = AgentReaderMode.BeginMutationAuthorization())
            Assert.False(reading.Observation.Authorized);

        Assert.True(FolderRoleHandoff.TryWrite(handoff, "f1", "u1", "editor"));
        using var writing = AgentReaderMode.BeginMutationAuthorization();

        Assert.True(writing.Observation.Authorized);
        Assert.False(AgentReaderMode.IsOutboundSuppressed);
    }
}
