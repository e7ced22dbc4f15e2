/*
 * Builds the five request frames of the FD CAN standard bootloader. Each is 48 bytes sent with DLC
 * 14: a command byte, three zero bytes, a big-endian 32-bit address, a second 32-bit field, a
 * 32-byte payload and four zero bytes. The second field holds the byte count only in ClearEeprom,
 * and StartCustomBootloader fills the second field and payload with 36 zero bytes.
 */
using RENDANOR.masp1.Shared;
using System.Linq;

namespace BelriRel
{
  class FdCanStandardBootloaderCommands
  {
    public DlcAndData ClearEeprom(uint startAddress, uint numberBytes)
    {
      var tx = new byte[] { 0x00 }
      .Concat(new byte[3].Concat(BigEndianBitConverter.GetBytes(startAddress))
                         .Concat(BigEndianBitConverter.GetBytes(numberBytes))
                         .Concat(new byte[32])
                         .Concat(new byte[4]));
      return new DlcAndData(14, tx.ToArray());
    }

    public DlcAndData QueryEraseStatus()
    {
      var tx = new byte[] { 0x01 }
      .Concat(new byte[3].Concat(new byte[4])
                         .Concat(new byte[4])
                         .Concat(new byte[32])
                         .Concat(new byte[4]));
      return new DlcAndData(14, tx.ToArray());
    }

    public DlcAndData WriteAndVerify(uint startAddress, byte[] data)
    {
      // The data must fill the 32-byte payload field exactly, which keeps the frame at 48 bytes.
      if (data.Length != 32)
      {
        throw new System.ArgumentException("Data length must be 32 bytes.");
      }
      var tx = new byte[] { 0x02 }
      .Concat(new byte[3].Concat(BigEndianBitConverter.GetBytes(startAddress))
                         .Concat(new byte[4])
                         .Concat(data)
                         .Concat(new byte[4]));
      return new DlcAndData(14, tx.ToArray());
    }

    public DlcAndData ResetMicrocontroller()
    {
      var tx = new byte[] { 0x03 }
      .Concat(new byte[3].Concat(new byte[4])
                         .Concat(new byte[4])
                         .Concat(new byte[32])
                         .Concat(new byte[4]));
      return new DlcAndData(14, tx.ToArray());
    }

    public DlcAndData StartCustomBootloader(uint imageStartAddress)
    {
      var tx = new byte[] { 0xC8 }
      .Concat(new byte[3].Concat(BigEndianBitConverter.GetBytes(imageStartAddress))
                         .Concat(new byte[36])
                         .Concat(new byte[4]));
      return new DlcAndData(14, tx.ToArray());
    }
  }
}
