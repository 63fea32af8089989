namespace VellaTor.Agent;

internal static partial class Agent
{
    internal sealed partial class PartitionResetStagingPreflightException
    {
        /// <summary>The refusal to resume a sealed partition on a working tree whose reset staging
        /// could not be repaired; the repair failure is kept as the cause.</summary>
        internal static PartitionResetStagingPreflightException ResumeRefusal(PartitionResetStagingPreflightException repairFailure)
            => new("Resuming the folder was refused: the working tree still holds partition reset staging that could not be repaired.", repairFailure);
    }
}
