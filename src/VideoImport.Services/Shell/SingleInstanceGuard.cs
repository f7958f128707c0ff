namespace VideoImport.Services.Shell;

/// <summary>
/// Garante uma instância do app por usuário: a segunda execução ativa a janela da
/// primeira (via evento) e encerra. EXCEÇÃO justificada:
/// acesso a SO — sem interface.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    public const string DefaultMutexName = @"Local\VideoImport.Desktop.SingleInstance.v1";
    public const string DefaultActivateEventName = @"Local\VideoImport.Desktop.Activate.v1";

    private readonly Mutex _mutex;
    private readonly bool _owned;
    private readonly EventWaitHandle _activateEvent;
    private bool _disposed;

    public SingleInstanceGuard(string mutexName, string activateEventName)
    {
        // _owned is true only when this call created the mutex. The Local\ prefix puts both names
        // in the current session's namespace.
        _mutex = new Mutex(initiallyOwned: true, mutexName, out _owned);
        // AutoReset: each Set releases one wait and then resets, so one signal triggers onActivate
        // once.
        _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, activateEventName);
    }

    /// <summary>True quando é a primeira instância (dona do mutex).</summary>
    public bool IsPrimaryInstance => _owned;

    /// <summary>Na segunda instância: avisa a primeira para trazer a janela à frente.</summary>
    public void SignalPrimaryInstance() => _activateEvent.Set();

    /// <summary>Na primeira instância: aciona <paramref name="onActivate"/> a cada pedido.</summary>
    public void StartListening(Action onActivate, CancellationToken cancellationToken)
    {
        if (!_owned)
        {
            throw new InvalidOperationException("Apenas a instância principal escuta ativações.");
        }

        var thread = new Thread(() =>
        {
            var handles = new WaitHandle[] { _activateEvent };
            while (!cancellationToken.IsCancellationRequested)
            {
                // The 500 ms timeout limits how long cancellation can go unnoticed. WaitAny
                // returns 0 only when the event was signalled.
                if (WaitHandle.WaitAny(handles, 500) == 0)
                {
                    onActivate();
                }
            }
        })
        {
            // Background, so this thread never keeps the process alive after the UI exits.
            IsBackground = true,
            Name = "VideoImport.SingleInstance",
        };
        thread.Start();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_owned)
        {
            // ReleaseMutex throws ApplicationException when the calling thread does not own the
            // mutex, for example when Dispose runs on a thread other than the constructor's.
            try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
        }

        _mutex.Dispose();
        _activateEvent.Dispose();
    }
}
