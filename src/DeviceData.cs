/*
 * Holds the parameters CommandHandler reads during detection; both sizes are in bytes.
 */
namespace sw_uploader
{
    public class DeviceData
    {
        public byte BootloaderVersion;
        public string DeviceName;
        public uint PageSize;
        public uint FlashSize;
    }
}
