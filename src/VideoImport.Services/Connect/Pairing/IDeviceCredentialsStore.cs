/*
 * Declares a store of paired devices that can be found by token or by device id, with revoking and
 * removing as separate operations.
 */
namespace VideoImport.Services.Connect.Pairing;

public interface IDeviceCredentialsStore
{
    void SaveDevice(PairedDevice device);
    PairedDevice? FindByToken(string token);
    PairedDevice? FindById(string deviceId);
    IReadOnlyList<PairedDevice> GetAllDevices();
    bool RevokeDevice(string deviceId);
    bool RemoveDevice(string deviceId);
    void UpdateLastSeen(string deviceId);
}
