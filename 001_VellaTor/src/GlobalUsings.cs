// The E2E boundary types (E2ePolicyResponse, E2ePlaintextBoundary) are used across the agent
// without per-file imports.
global using VellaTor.SyncClient.Agent.Sync;
