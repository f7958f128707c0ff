/*
 * Declares a single cancellable asynchronous pass that reconciles sessions and returns a report.
 */
using VideoImport.Services.Connect.Persistence;

namespace VideoImport.Services.Connect.Recovery;

public interface IConnectSessionReconciler
{
    Task<ConnectReconciliationReport> ReconcileAsync(CancellationToken cancellationToken = default);
}
