using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using RENDANOR.masp1.Shared;

namespace RENDANOR.StdCmdSet.Shared.Base
{
    /// <summary>
    ///     Tx&Rx serial repeater configuration stucture. This structure will be mapped 1:1 from interface to uC. Therefore ist must be blittable.
    /// </summary>
    public class SerialRepeater
    {
        /// <summary>
        ///     object index
        /// </summary>
        public byte ObjectIndex;

        /// <summary>
        ///     specifies the serial controller (1,2,3...)
        /// </summary>
        public SerialController Controller;

        /// <summary>
        ///     specifies options.
        /// </summary>
        public uint Options;

        /// <summary>
        ///     expected received data (number of bytes specifies expected data length)
        /// </summary>
        [XmlElement(DataType = "hexBinary")]
        public byte[] ExpectedData;

        /// <summary>
        ///     mask for received data
        /// </summary>
        [XmlElement(DataType = "hexBinary")]
        public byte[] Mask;

        /// <summary>
        ///     data to transmit after successfull received data check
        /// </summary>
        [XmlElement(DataType = "hexBinary")]
        public byte[] Echo;

        /// <summary>
        ///     SerialRepeater constructor (generates object with invalid parameters, use only for serializer)
        /// </summary>
        public SerialRepeater()
        {
            Controller = SerialController.Serial1;
        }

        /// <summary>
        ///     SerialRepeater constructor
        /// </summary>
        /// <param name="objectIndex">object index</param>
        /// <param name="controller">serial controller (1,2,3...)</param>
        /// <param name="options">option</param>
        /// <param name="expectedData">expected received data (number of bytes specifies expected data length)</param>
        /// <param name="mask">mask for received data</param>
        /// <param name="echo">data to transmit after successfull received data check</param>
        public SerialRepeater(byte objectIndex, SerialController controller, uint options, byte[] expectedData, byte[] mask, byte[] echo)
        {
            ObjectIndex = objectIndex;
            Controller = controller;
            Options = options;
            ExpectedData = expectedData;
            Mask = mask;
            Echo = echo;
        }

        /// <summary>
        ///     serialize SerialRepeater object to binary value
        /// </summary>
        /// <param name="serialRepeaterObject">SerialRepeater object</param>
        /// <returns>Serialized SerialRepeater data</returns>
        public static byte[] Serialize(SerialRepeater serialRepeaterObject)
        {
            // A null ExpectedData, Mask or Echo throws here, so objects built by the parameterless
            // constructor must have all three arrays set before serializing.
            var expectedDataLength = serialRepeaterObject.ExpectedData.Length;
            var maskLength = serialRepeaterObject.Mask.Length;
            var echoLength = serialRepeaterObject.Echo.Length;
            int maxLength = 255;

            // Mask and expected data are matched byte by byte on the receiving side of this frame,
            // so a length mismatch is rejected rather than padded.
            if (expectedDataLength != maskLength)
            {
                throw new ArgumentException("Length of expected data and length of mask must be identical.");
            }

            // Each length travels as a single byte in the header, so 255 is the largest value that
            // survives the cast below without wrapping.
            if ((expectedDataLength > maxLength) || (echoLength > maxLength))
            {
                throw new ArgumentException(string.Format("Serial data length is limited to {0} bytes.", maxLength));
            }

            var controllerIndex = SerialBase.GetControllerIndex(serialRepeaterObject.Controller);

            // Both flag bits are always set here, so this frame always enables reception and the
            // repeater; the controller index must leave bits 0x04 and 0x01 free for the result to
            // stay unambiguous.
            controllerIndex |= 0x04; // RX enable
            controllerIndex |= 0x01; // enable/disable repeater

            // Header layout: object index, controller byte with flags, expected length, echo
            // length, then four big-endian option bytes. Example: 3 expected bytes and 2 echo
            // bytes give 4 + 4 + 3 + 3 + 2 = 16 bytes.
            var result = new List<byte>
                         {
                             serialRepeaterObject.ObjectIndex,
                             controllerIndex,
                             (byte) expectedDataLength,
                             (byte) echoLength
                         };
            result.AddRange(BigEndianBitConverter.GetBytes(serialRepeaterObject.Options));
            // The mask precedes the expected data, so the receiver reads both blocks using the
            // same length byte; swapping these two lines changes the meaning of the frame.
            result.AddRange(serialRepeaterObject.Mask);
            result.AddRange(serialRepeaterObject.ExpectedData);
            result.AddRange(serialRepeaterObject.Echo);

            return result.ToArray();
        }
    }
}
