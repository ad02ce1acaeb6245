namespace PdfUnlocker.Services.Interfaces
{
    public interface IDeviceIdentityProvider
    {
        /// <summary>A stable id of this user on this machine.</summary>
        string DeviceId { get; }

        /// <summary>A name a person can recognise the device by.</summary>
        string DeviceName { get; }
    }
}
