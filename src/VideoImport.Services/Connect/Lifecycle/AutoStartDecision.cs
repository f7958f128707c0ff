/*
 * Immutable record pairing an auto-start outcome with optional interface, port and reason.
 */
namespace VideoImport.Services.Connect.Lifecycle;

public sealed record AutoStartDecision(
    AutoStartOutcome Outcome,
    string? InterfaceId,
    int Port,
    string Reason);
