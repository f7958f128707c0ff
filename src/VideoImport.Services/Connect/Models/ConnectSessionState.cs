/*
 * Lists the states a connect session record can hold.
 */
namespace VideoImport.Services.Connect.Models;

public enum ConnectSessionState
{
    Pending,
    Receiving,
    Completed,
    Cancelled,
    Interrupted
}
