/*
 * Outcome of one transfer run: whether it was cancelled, and how long it took.
 */
namespace VideoImport.Services.Transfer;

public record TransferRunResult(bool WasCancelled, TimeSpan Elapsed);
