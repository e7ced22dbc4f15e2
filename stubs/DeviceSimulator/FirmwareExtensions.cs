// Part of the device simulator, a stand-in for RENDANOR hardware: the remaining command groups of
// the gateway firmware.
namespace DeviceSimulator
{
    public partial class Firmware
    {
        private byte[] Extended(byte[] r) => null;

        private byte[] DebugExtension(byte command, byte[] data) => null;

        private void ResetExtensions(ushort options)
        {
        }
    }
}
