using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using RENDANOR.masp1.Shared;

namespace RENDANOR.StdCmdSet.Shared.Base
{
    /// <summary>
    ///     CAN repeater (pattern gate)
    /// </summary>
    public class CanRepeater
    {
        #region Object Index

        /// <summary>
        ///     CAN object index to use
        /// </summary>
        public byte ObjectIndex;

        #endregion

        #region CAN controller

        /// <summary>
        ///     CAN controller / access point to use
        /// </summary>
        public CanController Controller;

        #endregion

        #region Identifier

        /// <summary>
        ///     Use 29 Bit identifier for RX
        /// </summary>
        public bool IsExtendedIdRx;

        /// <summary>
        ///     Use 29 Bit identifier for TX
        /// </summary>
        public bool IsExtendedIdEcho;

        /// <summary>
        ///     Using CAN-FD
        /// </summary>
        public bool FdMode;

        /// <summary>
        ///     Enable bit rate switch
        /// </summary>
        public bool Brs;

        /// <summary>
        ///     Identifier to listen to (RX)
        /// </summary>
        public uint IdRx;

        /// <summary>
        ///     Identifier to send when mask data matches the expected one (TX)
        /// </summary>
        public uint IdEcho;

        #endregion

        #region Data

        /// <summary>
        ///     AND mask applied to the received data
        /// </summary>
        [XmlElement(DataType = "hexBinary")] public byte[] Mask;

        /// <summary>
        ///     Data the masked received data is compared with
        /// </summary>
        [XmlElement(DataType = "hexBinary")] public byte[] ExpectedData;

        /// <summary>
        ///     Data of sent frame
        /// </summary>
        [XmlElement(DataType = "hexBinary")] public byte[] Echo;

        #endregion

        #region Constructors

        /// <summary>
        ///     .ctor
        /// </summary>
        public CanRepeater()
        {
        }

        /// <summary>
        ///     .ctor
        /// </summary>
        /// <param name="objectIndex">Index of the object</param>
        /// <param name="controller">Controller to use</param>
        /// <param name="isExtendedIdRx">Use 29-bit identifier for RX</param>
        /// <param name="isExtendedIdEcho">Use 29-bit identifier for TX</param>
        /// <param name="idRx">Identifier to listen to (RX)</param>
        /// <param name="idEcho">Identifier to send when mask data matches the expected one (TX)</param>
        /// <param name="mask">Mask data</param>
        /// <param name="expectedData">Expected data</param>
        /// <param name="echo">Data to echo</param>
        public CanRepeater(byte objectIndex, CanController controller, bool isExtendedIdRx, bool isExtendedIdEcho,
            uint idRx, uint idEcho, byte[] mask, byte[] expectedData, byte[] echo)
        {
            // This constructor always leaves FD and BRS off, so Serialize allows at most 8 bytes
            // per array.
            ObjectIndex = objectIndex;
            Controller = controller;
            IsExtendedIdRx = isExtendedIdRx;
            IsExtendedIdEcho = isExtendedIdEcho;
            IdRx = idRx;
            FdMode = false;
            Brs = false;
            IdEcho = idEcho;
            Mask = mask;
            ExpectedData = expectedData;
            Echo = echo;
        }

        /// <summary>
        ///     .ctor
        /// </summary>
        /// <param name="objectIndex">Index of the object</param>
        /// <param name="controller">Controller to use</param>
        /// <param name="isExtendedIdRx">Use 29-bit identifier for RX</param>
        /// <param name="isExtendedIdEcho">Use 29-bit identifier for TX</param>
        /// <param name="idRx">Identifier to listen to (RX)</param>
        /// <param name="fdMode">Using CAN-FD</param>
        /// <param name="brs">Enable bit rate switch</param>
        /// <param name="idEcho">Identifier to send when mask data matches the expected one (TX)</param>
        /// <param name="mask">Mask data</param>
        /// <param name="expectedData">Expected data</param>
        /// <param name="echo">Data to echo</param>
        public CanRepeater(byte objectIndex, CanController controller, bool isExtendedIdRx, bool isExtendedIdEcho,
            uint idRx, bool fdMode, bool brs, uint idEcho, byte[] mask, byte[] expectedData, byte[] echo)
        {
            ObjectIndex = objectIndex;
            Controller = controller;
            IsExtendedIdRx = isExtendedIdRx;
            IsExtendedIdEcho = isExtendedIdEcho;
            IdRx = idRx;
            FdMode = fdMode;
            Brs = brs;
            IdEcho = idEcho;
            Mask = mask;
            ExpectedData = expectedData;
            Echo = echo;
        }

        #endregion

        #region Public methods

        /// <summary>
        ///     Serialize object
        /// </summary>
        /// <param name="repeaterObject">Repeater object</param>
        /// <returns>serialized object</returns>
        public static byte[] Serialize(CanRepeater repeaterObject)
        {
            #region Local variables

            // internal variables
            byte[] supportedDlcs = CanFdMessage.DlcToBytes;
            // A null Mask, ExpectedData or Echo throws here, before any validation.
            int maskHelper = repeaterObject.Mask.Length;
            int expectedDataHelper = repeaterObject.ExpectedData.Length;
            int echoHelper = repeaterObject.Echo.Length;

            #endregion

            #region Check parameters for validity

            // Classic CAN frames carry at most 8 data bytes.
            if (!repeaterObject.FdMode)
                if (maskHelper > 8 || expectedDataHelper > 8 || echoHelper > 8)
                    throw new ArgumentException("FD mode must be enabled to send more than 8 data bytes within one frame.");

            // 64 bytes is the largest CAN-FD payload.
            if (repeaterObject.FdMode)
                if (maskHelper > 64 || expectedDataHelper > 64 || echoHelper > 64)
                    throw new ArgumentException("Length limited to 64 bytes.");

            // Echo length is not tied to the mask length; only the mask and the compare data must
            // match each other.
            if (maskHelper != expectedDataHelper)
                throw new ArgumentException("Length of AND mask and compare data must match.");

            #endregion

            #region Serialize object

            // get matching DLC
            int maskLengthPos = -1;
            int echoLengthPos = -1;

            // The index into DlcToBytes is sent, not the byte count, so lengths missing from that
            // table are rejected below.
            for (int l = 0; l < supportedDlcs.Length; l++)
            {
                if (supportedDlcs[l] == expectedDataHelper)
                {
                    maskLengthPos = l;
                    break;
                }
            }

            for (int l = 0; l < supportedDlcs.Length; l++)
            {
                if (supportedDlcs[l] == echoHelper)
                {
                    echoLengthPos = l;
                    break;
                }
            }

            // Either length not matching a table entry aborts serialization.
            if (maskLengthPos < 0 || echoLengthPos < 0)
                throw new ArgumentException("Unable to match user data length with correct DLC.");

            // serialize instance
            List<byte> serializedBytes = new List<byte>();

            // get flags
            byte settings = 0x00;

            // Bits: 0x80 marks an extended Rx ID, 0x40 an extended echo ID, 0x10 the on-board
            // controller.
            if (repeaterObject.IsExtendedIdRx)
                settings |= 0x80;

            if (repeaterObject.IsExtendedIdEcho)
                settings |= 0x40;

            if (repeaterObject.Controller == CanController.Can2Onboard)
                settings |= 0x10;

            // add echo identifier flags
            uint idEcho = repeaterObject.IdEcho & 0x1FFFFFFF;

            if (repeaterObject.FdMode)
                idEcho |= 0x80000000;

            if (repeaterObject.Brs)
                idEcho |= 0x40000000;

            // get bytes
            serializedBytes.Add(repeaterObject.ObjectIndex);
            serializedBytes.Add(settings);
            // The Rx ID is masked to 29 bits but carries no flags.
            serializedBytes.AddRange(BigEndianBitConverter.GetBytes(repeaterObject.IdRx & 0x1FFFFFFF));
            serializedBytes.AddRange(BigEndianBitConverter.GetBytes(idEcho));
            serializedBytes.Add((byte) maskLengthPos);
            serializedBytes.Add((byte) echoLengthPos);

            // get user parameter
            serializedBytes.AddRange(repeaterObject.Mask);

            // Each field is zero-padded up to 8 bytes. Longer FD fields are written unpadded, so
            // the layout depends on the lengths. Example: a 3-byte mask is followed by 5 zero
            // bytes.
            for (int l = maskHelper; l < 8; l++)
                serializedBytes.Add(0);

            serializedBytes.AddRange(repeaterObject.ExpectedData);

            for (int l = expectedDataHelper; l < 8; l++)
                serializedBytes.Add(0);

            serializedBytes.AddRange(repeaterObject.Echo);

            for (int l = echoHelper; l < 8; l++)
                serializedBytes.Add(0);

            return serializedBytes.ToArray();

            #endregion
        }

        #endregion
    }
}
