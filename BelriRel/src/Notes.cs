/*
 * Publishes setup hints before an update. For EcbUdp a firewall note is always printed, and with
 * MSBoot a discovery note comes first; other devices print nothing.
 */
using RENDANOR.masp1.Shared;

namespace BelriRel
{
    internal class Notes : Notifier
    {
        public static void Publish(ProgrammingDevice programmingDevice, BootloaderType bootloaderType)
        {
            if (programmingDevice == ProgrammingDevice.EcbUdp)
            {
                if (bootloaderType == BootloaderType.MSBoot)
                {
                    Notifier.PublishMessage($"[{programmingDevice}/{bootloaderType}: Discovery message must have been sent by ECB before update can be start]");
                }

                Notifier.PublishMessage($"[{programmingDevice}: Firewall settings may prevent UDP communication]");
            }
        }
    }
}
