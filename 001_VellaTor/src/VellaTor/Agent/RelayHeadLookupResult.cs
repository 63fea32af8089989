using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>What a conflict lookup learned about the relay's current head of a path.</summary>
internal sealed partial record RelayHeadLookupResult(RelayHeadLookupState State, ServerFileRecord? Head);
