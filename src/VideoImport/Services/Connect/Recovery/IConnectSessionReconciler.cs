using VideoImport.Services.Connect.Persistence;
using VideoImport.Services.Connect.Upload;

namespace VideoImport.Services.Connect.Recovery;

public interface IConnectSessionReconciler
{
    Task<ConnectReconciliationReport> ReconcileAsync(CancellationToken cancellationToken = default);
}
