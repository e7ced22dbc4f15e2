using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using RENDANOR.masp1.Shared;

namespace RENDANOR.StdCmdSet.Shared.Base
{
    /// <summary>
    ///     CAN ISO-TP request object
    /// </summary>
    public class CanIsoTpRequest
    {
        #region CAN accessor

        /// <summary>
        ///     CAN access point
        /// </summary>
        public CanController Controller;

        #endregion

        #region Object Index

        /// <summary>
        ///     CAN object index to use
        /// </summary>
        public byte ObjectIndex;

        #endregion

        #region Addressing

        /// <summary>
        ///     Use extended addressing
        /// </summary>
        public bool ExtendedAddressing;

        /// <summary>
        ///     Extended address
        /// </summary>
        public byte ExtendedAddress;

        #endregion

        #region Padding

        /// <summary>
        ///     Use padding
        /// </summary>
        public bool Padding;

        /// <summary>
        ///     Padding byte
        /// </summary>
        public byte PaddingByte;

        #endregion

        #region Receiver

        /// <summary>
        ///     Do not receive any data
        /// </summary>
        public bool DoNotReceiveData;

        #endregion

        #region DLC settings

        /// <summary>
        ///     Maximum DLC
        /// </summary>
        public byte MaximumDlc;

        #endregion

        #region TX IDs

        /// <summary>
        ///     Send/Tx ID is 29 Bit (default: 11 Bit)
        /// </summary>
        public bool ExtendedIdTx;

        /// <summary>
        ///     Transfer using CAN-FD
        /// </summary>
        public bool UseFd;

        /// <summary>
        ///     Enable bit rate switch
        /// </summary>
        public bool UseBrs;

        /// <summary>
        ///     Send/Tx ID
        /// </summary>
        public uint IdTx;

        #endregion

        #region RX ID

        /// <summary>
        ///     Receive/Rx ID is 29 Bit
        /// </summary>
        public bool ExtendedIdRx;

        /// <summary>
        ///     Receive/Rx ID
        /// </summary>
        public uint IdRx;

        #endregion

        #region Data

        /// <summary>
        ///     Data to send
        /// </summary>
        [XmlElement(DataType = "hexBinary")] public byte[] Data;

        #endregion

        #region Constructors

        /// <summary>
        ///     .ctor
        /// </summary>
        public CanIsoTpRequest()
        {
            // Controller, ObjectIndex and ExtendedAddressing keep their zero defaults here, and
            // ExtendedAddress stays 0.
            Padding = true;
            PaddingByte = 0x33;

            MaximumDlc = 9;

            ExtendedIdTx = true;
            UseFd = true;
            UseBrs = true;

            IdTx = 0x1234;
            ExtendedIdRx = true;
            // Rx ID is derived from the Tx ID: 0x1234 gives 0x1235.
            IdRx = IdTx + 1;

            Data = new byte[4];
        }

        /// <summary>
        ///     .ctor
        /// </summary>
        /// <param name="controller">Bus</param>
        /// <param name="objectIndex">Object index to use</param>
        /// <param name="extendedIdTx">Send/Tx extended ID</param>
        /// <param name="idTx">Send/Tx ID</param>
        /// <param name="extendedIdRx">Receive/Rx extended ID</param>
        /// <param name="idRx">Receive/Rx ID</param>
        /// <param name="data">Data to send</param>
        public CanIsoTpRequest(CanController controller, byte objectIndex, bool extendedIdTx, uint idTx,
            bool extendedIdRx, uint idRx, byte[] data)
        {
            // Only the IDs, index, controller and data come from the caller. Addressing, padding,
            // DLC and FD/BRS use the fixed values below.
            Controller = controller;
            ObjectIndex = objectIndex;

            ExtendedAddressing = false;
            ExtendedAddress = 0xAA;

            Padding = true;
            PaddingByte = 0x33;

            DoNotReceiveData = false;

            MaximumDlc = 15;

            ExtendedIdTx = extendedIdTx;
            UseFd = true;
            UseBrs = true;

            IdTx = idTx;
            ExtendedIdRx = extendedIdRx;
            IdRx = idRx;

            Data = data;
        }

        /// <summary>
        ///     .ctor
        /// </summary>
        /// <param name="controller">Bus</param>
        /// <param name="objectIndex">Object index to use</param>
        /// <param name="extendedAddressing">Use extended addressing</param>
        /// <param name="extendedAddress">Extended address</param>
        /// <param name="padding">Use padding</param>
        /// <param name="paddingByte">Padding byte</param>
        /// <param name="doNotReceiveData">Do not receive any data</param>
        /// <param name="maximumDlc">Maximum DLC</param>
        /// <param name="extendedIdTx">Send/Tx extended ID</param>
        /// <param name="useFd">Transfer using CAN-FD</param>
        /// <param name="useBrs">Enable bit rate switch</param>
        /// <param name="idTx">Send/Tx ID</param>
        /// <param name="extendedIdRx">Receive/Rx extended ID</param>
        /// <param name="idRx">Receive/Rx ID</param>
        /// <param name="data">Data to send</param>
        public CanIsoTpRequest(CanController controller, byte objectIndex, bool extendedAddressing,
            byte extendedAddress, bool padding, byte paddingByte, bool doNotReceiveData, byte maximumDlc,
            bool extendedIdTx, bool useFd, bool useBrs, uint idTx, bool extendedIdRx, uint idRx, byte[] data)
        {
            Controller = controller;
            ObjectIndex = objectIndex;

            ExtendedAddressing = extendedAddressing;
            ExtendedAddress = extendedAddress;

            Padding = padding;
            PaddingByte = paddingByte;

            DoNotReceiveData = doNotReceiveData;

            MaximumDlc = maximumDlc;

            ExtendedIdTx = extendedIdTx;
            UseFd = useFd;
            UseBrs = useBrs;

            IdTx = idTx;
            ExtendedIdRx = extendedIdRx;
            IdRx = idRx;

            Data = data;
        }

        #endregion

        #region Public methods

        /// <summary>
        ///     Serialize object
        /// </summary>
        /// <param name="request">ISO-TP request object</param>
        /// <returns>serialized object</returns>
        public static byte[] Serialize(CanIsoTpRequest request)
        {
            #region Local variables

            // internal variables
            byte settings = 0;
            // options carries the Tx ID width and FD/BRS flags. options2 carries only the Rx ID
            // width.
            byte options = 0;
            byte options2 = 0;

            #endregion

            #region Check parameters for validity

            // check object index
            if (request.ObjectIndex > 3)
                throw new ArgumentException("Object index out of range.");

            #endregion

            #region Serialize object

            // get flags
            settings = request.ObjectIndex;

            // ObjectIndex sits in the low two bits of settings. The range check above keeps it out
            // of the flag bits 0x10 to 0x80.
            if (request.ExtendedAddressing)
                settings |= 0x80;

            if (request.Padding)
                settings |= 0x40;

            if (request.DoNotReceiveData)
                settings |= 0x20;

            if (request.Controller == CanController.Can2Onboard)
                settings |= 0x10;

            // Bit 0x04 is always set, whatever the field values are.
            settings |= 0x04;

            if (request.ExtendedIdTx)
                options |= 0x80;

            if (request.UseFd)
                options |= 0x40;

            if (request.UseBrs)
                options |= 0x20;

            if (request.ExtendedIdRx)
                options2 |= 0x80;

            // Fixed 10-byte header. The last four bytes are always zero.
            List<byte> serializedBytes = new List<byte>
            {
                settings,
                options,
                options2,
                request.ExtendedAddress,
                request.PaddingByte,
                request.MaximumDlc,
                0x00,
                0x00,
                0x00,
                0x00
            };

            // Both IDs are sent as-is in 4 big-endian bytes, without masking to 29 bits.
            serializedBytes.AddRange(BigEndianBitConverter.GetBytes(request.IdTx));
            serializedBytes.AddRange(BigEndianBitConverter.GetBytes(request.IdRx));
            // The length is an int, so it takes 4 bytes. A null Data throws here. Example: 3 data
            // bytes give 10 + 4 + 4 + 4 + 3 = 25 bytes.
            serializedBytes.AddRange(BigEndianBitConverter.GetBytes(request.Data.Length));
            serializedBytes.AddRange(request.Data);

            return serializedBytes.ToArray();

            #endregion
        }

        #endregion
    }
}
