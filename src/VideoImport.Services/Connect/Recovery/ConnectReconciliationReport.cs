namespace VideoImport.Services.Connect.Recovery;

/// <summary>What one reconciliation pass changed: sessions whose state moved, and files found imported, interrupted or failed.</summary>
public sealed record ConnectReconciliationReport(int SessionsUpdated, int Verified, int Interrupted, int Failed);
