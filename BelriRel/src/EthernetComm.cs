/*
 * Implements IComm over an Ethernet CAN gateway. Init parses the semicolon-separated connection
 * string, picks a CANny or MesSy2FD communication object, connects it and configures the selected
 * CAN controller. The filter, write and read methods then route their CommandsMicrocontroller
 * calls through that connection and controller, so Init must run first. The Fd and Brs flags read
 * in Init also decide how outgoing messages are segmented and flagged.
 */
using RENDANOR.StdCmdSet.Shared.Base;
using RENDANOR.StdCmdSet.Shared.Commands;
using RENDANOR.StdCmdSet.Shared.Communication;
using RENDANOR.masp1.Shared;
using System.Collections.Generic;

namespace BelriRel
{
  class EthernetComm : IComm
  {
    /// <summary>
    /// Passed as the second argument of every CommandsMicrocontroller call in this class.
    /// </summary>
    const byte Microcontroller = 1;

    ICommunication EthComm;
    /// <summary>
    /// Fd and Brs stay false unless the connection string sets them, and Init rejects brs=true
    /// without fd=true.
    /// </summary>
    bool Fd;
    bool Brs;
    CanController FdCanController;

    public void Init(string connection, BitTiming nominalTiming, BitTiming dataTiming)
    {
      if (!KeyParser.ToString(connection, "target", out string target))
      {
        throw new System.ArgumentException("Key 'target' not found in connection string.");
      }

      if (!KeyParser.ToString(connection, "ip", out string ip))
      {
        throw new System.ArgumentException("Key 'ip' not found in connection string.");
      }

      if (!KeyParser.ToInt(connection, "controllerIndex", out int controllerIndex))
      {
        throw new System.ArgumentException("Key 'controllerIndex' not found in connection string.");
      }

      if (!KeyParser.ToInt(connection, "clock", out int clock))
      {
        throw new System.ArgumentException("Key 'clock' not found in connection string.");
      }

      if (KeyParser.ToBool(connection, "fd", out bool fd))
      {
        Fd = fd;
      }

      if (KeyParser.ToBool(connection, "brs", out bool brs))
      {
        Brs = brs;
      }

      if (Brs && !Fd)
      {
        throw new System.ArgumentException("FD mode must be activated in order to enable BRS.");
      }

      // The check runs before Connect, so a wrong clock fails without opening a connection.
      if (clock != 40000000)
      {
        throw new System.ArgumentException("Kernel clock of 40 MHz is required.");
      }

      FdCanController = (CanController)controllerIndex;

      string connectionString;
      // The target is matched by substring, so any value containing "CANny" takes the first branch
      // even if it also contains the MesSy2FD name; each branch pairs its communication class with
      // its own argument suffix after the IP.
      if (target.Contains("CANny"))
      {
        connectionString = ip + " 1000";
        EthComm = new CommunicationCANny();
      }
      else if (target.Contains(nameof(ProgrammingDevice.MesSy2FD)))
      {
        connectionString = ip + " -1 1 0 FALSE";
        EthComm = new CommunicationMesSy();
      }
      else
      {
        throw new BootloaderException(string.Format("Invalid Ethernet target '{0}' detected.", target));
      }
      EthComm.Connect(connectionString);

      CommandsMicrocontroller.SetCanTermination(EthComm, Microcontroller, FdCanController, TerminationResistorValue.Ohm120);
      CommandsMicrocontroller.SetCanTransceiverState(EthComm, Microcontroller, FdCanController, true);

      // The two timing results returned by SetCanBaudrate are discarded, so the timing actually
      // applied is not checked here.
      CanFdTimingParameter timingN = new CanFdTimingParameter((ushort)nominalTiming.Prescaler, (ushort)nominalTiming.SynchronizationJumpWidth, (ushort)nominalTiming.TimeSegment1, (ushort)nominalTiming.TimeSegment2);
      CanFdTimingParameter timingD = new CanFdTimingParameter((ushort)dataTiming.Prescaler, (ushort)dataTiming.SynchronizationJumpWidth, (ushort)dataTiming.TimeSegment1, (ushort)dataTiming.TimeSegment2);
      CommandsMicrocontroller.SetCanBaudrate(EthComm, Microcontroller, FdCanController, timingN, timingD, out CanFdTimingResult _, out CanFdTimingResult _);

      CommandsMicrocontroller.RestoreFifoDefaultBehaviour(EthComm, Microcontroller, FdCanController);
    }

    public void ConfigureFilter(bool enableAll)
    {
      // The control byte is 1 for Can1External and 2 for any other controller, and bit 0x80 is
      // added when enableAll is false; for example, a non-external controller with enableAll false
      // sends 0x82.
      byte filterControl = (FdCanController == CanController.Can1External) ? (byte)1 : (byte)2;
      if (!enableAll)
      {
        filterControl |= 0x80;
      }
      CommandsMicrocontroller.Debug(EthComm, Microcontroller, 0xE2, new byte[] { filterControl });
    }

    public void ConfigureFilter(bool isExtendedId, uint rangeMin, uint rangeMax)
    {
      // Two filters are written in order: first one with the true flag and only empty lists, then
      // one with the false flag that carries the range.
      List<uint> noUintList = new List<uint>();
      List<ushort> noUshortList = new List<ushort>();
      // For standard IDs the range is truncated to 16 bits, so a rangeMax of 0x1ABCD becomes
      // 0xABCD; extended IDs keep the full uint values.
      List<ushort> rangeUs = new List<ushort> { (ushort)rangeMin, (ushort)rangeMax };
      List<uint> rangeUi = new List<uint> { rangeMin, rangeMax };

      CanFilter filter = new CanFilter(true, FdCanController, noUshortList, noUintList);
      CommandsMicrocontroller.SetCanFilter(EthComm, Microcontroller, filter);

      if (isExtendedId)
      {
        filter = new CanFilter(false, FdCanController, rangeUi, noUintList, noUshortList, noUshortList, rangeUi, noUintList, noUshortList, noUshortList);
      }
      else
      {
        filter = new CanFilter(false, FdCanController, noUintList, noUintList, rangeUs, noUshortList, noUintList, noUintList, rangeUs, noUshortList);
      }
      CommandsMicrocontroller.SetCanFilter(EthComm, Microcontroller, filter);
    }

    public void WriteMessage(FdCanMessage message)
    {
      if (message.Dlc > 15)
      {
        throw new System.ArgumentOutOfRangeException("DLC must be between 0 and 15.");
      }

      // Each message returned by BootloaderCommon.SegmentMessage for the current Fd setting is
      // sent as its own frame, carrying the controller's FD and BRS flags.
      foreach (var m in BootloaderCommon.SegmentMessage(Fd, message))
      {
        CanFdMessage canMessage = new CanFdMessage(FdCanController, m.IsExtendedId, Fd, Brs, m.Id, m.Data);
        CommandsMicrocontroller.SendCanMessage(EthComm, Microcontroller, canMessage);
      }
    }

    public bool ReadMessage(out FdCanMessage message)
    {
      message = new FdCanMessage();

      // Asks for at most one frame; anything other than exactly one frame counts as no message,
      // and message then holds a default FdCanMessage.
      CommandsMicrocontroller.ReadCanMessages(EthComm, Microcontroller, FdCanController, 1, out List<CanFdMessage> canFdMessages);
      if (canFdMessages.Count != 1)
      {
        return false;
      }

      int length = canFdMessages[0].Data.Length;
      message.Data = new byte[length];
      message.IsExtendedId = canFdMessages[0].IsExtendedId;
      message.Id = canFdMessages[0].Id;
      // The DLC is recomputed from the payload length, so 48 bytes gives 14; a length that is not
      // a valid CAN FD size throws in LengthToDlc.
      message.Dlc = LengthToDlc(length);
      for (int r = 0; r < length; r++)
      {
        message.Data[r] = canFdMessages[0].Data[r];
      }
      return true;
    }

    public void Close()
    {
      if (EthComm != null)
      {
        EthComm.Disconnect();
      }
    }

    /// <summary>
    /// Maps a CAN FD payload length to its DLC code: lengths 0 to 8 map to themselves, and 12, 16,
    /// 20, 24, 32, 48 and 64 map to 9 through 15; any other length throws.
    /// </summary>
    int LengthToDlc(int length)
    {
      switch (length)
      {
        case 0: return 0;
        case 1: return 1;
        case 2: return 2;
        case 3: return 3;
        case 4: return 4;
        case 5: return 5;
        case 6: return 6;
        case 7: return 7;
        case 8: return 8;
        case 12: return 9;
        case 16: return 10;
        case 20: return 11;
        case 24: return 12;
        case 32: return 13;
        case 48: return 14;
        case 64: return 15;
        default:
          throw new BootloaderException("Cannot determine DLC.");
      }
    }
  }
}
