/*
 * Gateway turns each module command into one request and its reply check, on top of the CAN
 * session kept by GatewayComm. Setters pack their parameters into a fixed-size payload and send it
 * to one channel, one board or every module. They then check each two-byte acknowledgement with
 * CheckCommandResponse. Getters send an empty request whose reply uses the same command code,
 * check the reply length and unpack the bytes with CmmMm. Open must have run first, because the
 * connection and the list of discovered modules decide where frames go and how many replies are
 * awaited.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RENDANOR.CMMxCH.Shared.Base;
using RENDANOR.masp1.Shared;

namespace RENDANOR.CMMxCH.Shared
{
    public class Gateway : GatewayComm
    {
        /// <summary>
        /// The flag is sent as one byte, 1 for on and 0 for off. The single reply must be a
        /// two-byte acknowledgement whose status is 0xa0.
        /// </summary>
        public void ModuleOnOffControl(byte board, byte channel, bool on)
        {
            byte[] dataRx;
            CheckCommandResponse(SendReceiveChannel(0x01, 0x40, board, channel, new byte[] { (byte)(on ? 1 : 0) }, out dataRx), dataRx);
        }

        /// <summary>
        /// The mask byte goes to the whole board, and one acknowledgement is awaited from each
        /// channel detected there. A board with no detected channels returns at once, with nothing
        /// to check.
        /// </summary>
        public void ModuleOnOffControl(byte board, byte mask)
        {
            List<byte[]> dataRx;
            CheckCommandResponses(SendReceiveBoard(0x02, 0x40, board, new byte[] { mask }, out dataRx), dataRx);
        }

        public void SetMinRange(byte board, byte channel, byte range)
        {
            byte[] dataRx;
            CheckCommandResponse(SendReceiveChannel(0x03, 0x40, board, channel, new byte[] { range }, out dataRx), dataRx);
        }

        /// <summary>
        /// The request carries no payload, and the reply must be exactly one byte long, which
        /// becomes the range.
        /// </summary>
        public void GetMinRange(byte board, byte channel, out byte range)
        {
            byte[] dataRx;
            SendReceiveChannel(0x43, 0x43, board, channel, out dataRx);

            CheckResponseLength(1, dataRx);
            range = dataRx[0];
        }

        public void GetMinMaxAverage(byte board, byte channel, out MinAverageMax minMaxAverage)
        {
            minMaxAverage = new MinAverageMax();
            byte[] dataRx;
            SendReceiveChannel(0x44, 0x44, board, channel, out dataRx);

            // The 24-byte length check runs before unpacking, and its return value is the length
            // handed to MinMaxAverageUnpack. CheckUnpackStatus turns a failed unpack into an
            // exception.
            CmmMm.CheckUnpackStatus(CmmMm.MinMaxAverageUnpack(ref minMaxAverage, dataRx, CheckResponseLength(24, dataRx)));
        }

        /// <summary>
        /// The configuration is packed into 5 bytes and broadcast, with one acknowledgement
        /// expected from each device found during Open. SetChannelConfiguration sends the same
        /// command to a single channel.
        /// </summary>
        public void SetAllChannelConfigurations(ChannelConfiguration channelConfiguration)
        {
            var dataTx = new byte[5];
            CmmMm.ChannelConfigurationPack(dataTx, ref channelConfiguration, dataTx.Length);

            List<byte[]> dataRx;
            CheckCommandResponses(SendReceiveBroadcast(0x05, 0x40, dataTx, out dataRx), dataRx);
        }

        public void SetChannelConfiguration(byte board, byte channel, ChannelConfiguration channelConfiguration)
        {
            var dataTx = new byte[5];
            CmmMm.ChannelConfigurationPack(dataTx, ref channelConfiguration, dataTx.Length);

            byte[] dataRx;
            CheckCommandResponse(SendReceiveChannel(0x05, 0x40, board, channel, dataTx, out dataRx), dataRx);
        }

        public void GetChannelConfiguration(byte board, byte channel, out ChannelConfiguration channelConfiguration)
        {
            channelConfiguration = new ChannelConfiguration();
            byte[] dataRx;
            SendReceiveChannel(0x45, 0x45, board, channel, out dataRx);

            CmmMm.CheckUnpackStatus(CmmMm.ChannelConfigurationUnpack(ref channelConfiguration, dataRx, 5));
        }

        public void SetAllCanConfigurations(TxFrameFormat txFrameFormat, NominalBaudrate nominalBaudrate, DataBaudrate dataBaudrate)
        {
            CanConfiguration canConfiguration;
            canConfiguration.TxFrameFormat = (byte)txFrameFormat;
            canConfiguration.NominalBaudrate = (byte)nominalBaudrate;
            canConfiguration.DataBaudrate = (byte)dataBaudrate;

            var dataTx = new byte[3];
            CmmMm.CanConfigurationPack(dataTx, ref canConfiguration, dataTx.Length);

            List<byte[]> dataRx;
            CheckCommandResponses(SendReceiveBroadcast(0x06, 0x40, dataTx, out dataRx), dataRx);
        }

        public void GetCanConfiguration(byte board, byte channel, out TxFrameFormat txFrameFormat, out NominalBaudrate nominalBaudrate, out DataBaudrate dataBaudrate)
        {
            CanConfiguration canConfiguration = new CanConfiguration();

            byte[] dataRx;
            SendReceiveChannel(0x46, 0x46, board, channel, out dataRx);

            CmmMm.CheckUnpackStatus(CmmMm.CanConfigurationUnpack(ref canConfiguration, dataRx, 3));

            // The struct is unpacked only so its status can be checked. The three returned values
            // are cast directly from reply bytes 0, 1 and 2.
            txFrameFormat = (TxFrameFormat)dataRx[0];
            nominalBaudrate = (NominalBaudrate)dataRx[1];
            dataBaudrate = (DataBaudrate)dataRx[2];
        }

        public void SetIsoTpConfiguration(byte board, byte channel, IsoTpConfiguration isoTpConfiguration)
        {
            var dataTx = new byte[16];
            CmmMm.IsoTpConfigurationPack(dataTx, ref isoTpConfiguration, dataTx.Length);

            byte[] dataRx;
            CheckCommandResponse(SendReceiveChannel(0x07, 0x40, board, channel, dataTx, out dataRx), dataRx);
        }

        public void GetIsoTpConfiguration(byte board, byte channel, out IsoTpConfiguration isoTpConfiguration)
        {
            isoTpConfiguration = new IsoTpConfiguration();

            byte[] dataRx;
            SendReceiveChannel(0x47, 0x47, board, channel, out dataRx);

            CmmMm.CheckUnpackStatus(CmmMm.IsoTpConfigurationUnpack(ref isoTpConfiguration, dataRx, 16));
        }

        public void GetVersion(byte board, byte channel, out Status status)
        {
            status = new Status();

            byte[] dataRx;
            SendReceiveChannel(0x48, 0x48, board, channel, out dataRx);

            CmmMm.CheckUnpackStatus(CmmMm.VersionUnpack(ref status, dataRx, CheckResponseLength(12, dataRx)));
        }

        public void GetSerialNumber(byte board, byte channel, out string serialNumber)
        {
            byte[] dataRx;
            SendReceiveChannel(0x49, 0x49, board, channel, out dataRx);

            CheckResponseLength(12, dataRx);

            // Bytes 0x00 and 0xff become spaces so that Trim removes padding. For example, "AB12"
            // followed by eight 0xff bytes yields "AB12". A padding byte between characters stays
            // as a space.
            for (int i = 0; i < dataRx.Length; i++)
                if (dataRx[i] == 0x00 || dataRx[i] == 0xff)
                    dataRx[i] = 0x20;
            serialNumber = Encoding.ASCII.GetString(dataRx).Trim();
        }

        public void WriteCalibration(string password, byte board, byte channel, Calibration calibration)
        {
            if (Hash.CalculateMd5(Encoding.ASCII.GetBytes(password)) != "79910CCC8F509EB77844610DEA475CDA") throw new System.Exception("Invalid password.");

            // The calibration is packed into 64 bytes, the same size ReadCalibration expects back.
            // A failed password check throws before anything is sent.
            var dataTx = new byte[64];
            CmmMm.CalibrationPack(dataTx, ref calibration, dataTx.Length);

            byte[] dataRx;
            CheckCommandResponse(SendReceiveChannel(0x0c, 0x40, board, channel, dataTx, out dataRx), dataRx);
        }

        /// <summary>
        /// A 48-byte request is broadcast, and one reply is expected per discovered device. Unlike
        /// the acknowledgements, each reply must be 6 bytes with the status in byte 1. Any status
        /// other than 0xa0 is reported as a bootloader error.
        /// </summary>
        public void ResetAllChannels()
        {
            var dataTx = new byte[48];
            dataTx[0] = 0x03; // Activate CMM-AD16

            List<byte[]> dataRx;
            SendReceiveBroadcast(0x0b, 0x4b, dataTx, out dataRx);

            foreach (var response in dataRx)
            {
                if (response.Length != 6) throw new CmmMmException(string.Format("Invalid response length [received: {0}] [expected: 6].", response.Length));

                byte status = response[1];
                if (status != 0xa0) throw new CmmMmException(string.Format("Bootloader error [0x{0:X2}].", status));
            }
        }

        public void ReadCalibration(byte board, byte channel, out Calibration calibration)
        {
            calibration = new Calibration();
            byte[] dataRx;
            SendReceiveChannel(0x4c, 0x4c, board, channel, out dataRx);

            CmmMm.CheckUnpackStatus(CmmMm.CalibrationUnpack(ref calibration, dataRx, CheckResponseLength(64, dataRx)));
        }

        /// <summary>
        /// The value 1 disables calibration and 0 enables it.
        /// </summary>
        public void CalibrationDisableEnableControl(byte board, byte channel, bool disable)
        {
            byte[] dataRx;
            CheckCommandResponse(SendReceiveChannel(0x0d, 0x40, board, channel, new byte[] { (byte)(disable ? 1 : 0) }, out dataRx), dataRx);
        }

    }
}
