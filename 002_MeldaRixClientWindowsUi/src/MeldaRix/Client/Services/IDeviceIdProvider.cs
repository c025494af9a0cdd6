/*
 * Exposes a DeviceId string that can be both read and written.
 */
namespace MeldaRix.Client.Services
{
    public interface IDeviceIdProvider
    {
        string DeviceId { get; set; }
    }
}
