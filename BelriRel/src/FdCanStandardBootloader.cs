/*
 * Drives an update of nodes running the FD CAN standard bootloader. Start expands comma-separated
 * ip and controllerIndex values into one Update run per combination. Update opens the chosen
 * IComm, drains stale frames and detects nodes. Unless VerifyOnly is set, it erases, writes the
 * image in 32-byte blocks and resets; it finally checks the application version or starts a custom
 * bootloader. Inside the try block, progress and errors go out through PublishMessage, and the
 * connection is closed whether the run succeeds or fails.
 */
using RENDANOR.masp1.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace BelriRel
{
  public class FdCanStandardBootloader : Notifier, IBootloader
  {
    /// <summary>
    /// VerifyOnly skips the erase, write and reset but still detects nodes. StartCustomBootloader
    /// replaces the reset and the version check with a start command at the image start address.
    /// </summary>
    readonly bool VerifyOnly;
    readonly bool StartCustomBootloader;
    public FdCanStandardBootloader(bool verifyOnly, bool startCustomBootloader)
    {
      VerifyOnly = verifyOnly;
      StartCustomBootloader = startCustomBootloader;
    }

    /// <summary>
    /// Builds the connection string and timings from the CmmMm preset and reads the whole TINYIMG
    /// file into memory before delegating to Start. The target key is written as CANny_EcbTcp
    /// whatever device the preset names.
    /// </summary>
    public void Start_CmmMm(string ipAddressGateway, int controllerIndex, string tinyImage)
    {
      Preset preset = new Preset(Presets.CmmMm);
      var device = preset.CommunicationSettings.Device;
      var identifier = preset.Identifier;
      var moduleId = preset.ModuleId;
      var nominal = BitrateTools.GetBitrateFromIndex(true, preset.CommunicationSettings.IndexNominal);
      var data = BitrateTools.GetBitrateFromIndex(false, preset.CommunicationSettings.IndexData);
      bool fd = preset.CommunicationSettings.Fd;
      bool brs = preset.CommunicationSettings.Brs;
      string connection = string.Format("target={0}; ip={1}; controllerIndex={2}; clock=40000000; fd={3}; brs={4}", ProgrammingDevice.CANny_EcbTcp, ipAddressGateway, controllerIndex, fd, brs);
      var image = new FlashImage(tinyImage,
                                 FlashImageFormat.TinyImg,
                                 preset.StartAddress,
                                 File.ReadAllBytes(tinyImage));
      Start(device, identifier, moduleId, connection, nominal, data, image);
    }

    public void Start(ProgrammingDevice device, Identifier identifier, string moduleId, string connection, BitTiming nominalTiming, BitTiming dataTiming, FlashImage flashImage)
    {
      KeyParser.ToString(connection, "ip", out string ip);
      KeyParser.ToString(connection, "controllerIndex", out string contrIndex);
      string[] ips = ip.Split(',');
      string[] contrIndices = contrIndex.Split(',');
      // For example, ip=A,B with controllerIndex=0,1 yields four runs, A/0, A/1, B/0 and B/1,
      // executed one after another.
      bool isMultiple = (ips.Length > 1) || (contrIndices.Length > 1);

      // Only the two Ethernet devices accept lists; for any other device, a comma in either key
      // throws before anything is sent.
      if (isMultiple &&
          (device != ProgrammingDevice.CANny_EcbTcp) &&
          (device != ProgrammingDevice.MesSy2FD))
      {
        throw new NotImplementedException("Selected programming mode not implemented.");
      }

      if (isMultiple)
      {
        // Both keys are stripped from the original string and added again for each run, so every
        // other key is passed unchanged to each single-target Update.
        string remainingKeys = RemoveKeyValuePair(RemoveKeyValuePair(connection, "controllerIndex"), "ip");
        foreach (string ipAddress in ips)
        {
          foreach (string controllerIndex in contrIndices)
          {
            PublishMessage("---- " + ipAddress + "/" + controllerIndex + " ----");
            string connectionSingle = "ip=" + ipAddress + "; controllerIndex=" + controllerIndex + "; " + remainingKeys;
            Update(device, identifier, moduleId, connectionSingle, nominalTiming, dataTiming, flashImage);
          }
        }
      }
      else
      {
        Update(device, identifier, moduleId, connection, nominalTiming, dataTiming, flashImage);
      }
    }

    void Update(ProgrammingDevice device, Identifier identifier, string moduleId, string connection, BitTiming nominalTiming, BitTiming dataTiming, FlashImage flashImage)
    {
      BootloaderCommon.LogDeviceConfigurationAndIdentifiers(BootloaderType.FDCANStdBl, device, identifier, connection, nominalTiming, dataTiming, flashImage);

      string userText = BootloaderCommon.CheckModuleId(moduleId, flashImage);

      var commands = new FdCanStandardBootloaderCommands();
      var responses = new FdCanStandardBootloaderResponses();
      IComm comm;

      if (device == ProgrammingDevice.PCAN)
      {
        comm = new PcanComm();
      }
      else if (device == ProgrammingDevice.CANny_EcbTcp || device == ProgrammingDevice.MesSy2FD)
      {
        comm = new EthernetComm();
      }
      else if (device == ProgrammingDevice.EcbUdp)
      {
        comm = new EcbComm(false);
      }
      else
      {
        throw new NotImplementedException("Selected programming device not implemented.");
      }

      // The length is checked before the try block, so a bad image throws without configuring the
      // device. The value 32 matches the block size that WriteAndVerify requires.
      int length = flashImage.Data.Length;
      if (length % 32 != 0)
      {
        throw new BootloaderException("TINYIMG length must be a multiple of 32.");
      }

      try
      {
        BootloaderCommon.ConfigureDevice(comm, identifier, connection, nominalTiming, dataTiming);

        PublishMessage("Clear RX buffer...");
        FdCanMessage rxMessage;
        // Reads until no frame is left, so frames from earlier traffic are not taken for responses
        // during detection.
        while (comm.ReadMessage(out rxMessage))
        { }

        PublishMessage("Detect nodes...");
        List<NodeInfo> nodes = DetectNodes(comm, commands, responses, identifier);
        if (nodes.Count < 1)
        {
          throw new BootloaderException("No nodes detected.");
        }
        PublishMessage(string.Format("{0} node(s) detected.", nodes.Count));
        int i = 0;
        foreach (var node in nodes)
        {
          string line = string.Format("Node {0}/{1} at 0x{2:X8} ({3})", ++i, nodes.Count, node.Id, BootloaderCommon.BoolToIdentifier(node.IsExtendedId));
          // Firmware version and bootloader state are printed only when the node reported a
          // nonzero version.
          if (node.FirmwareVersionMajor > 0 || node.FirmwareVersionMinor > 0)
          {
            line += string.Format(" (APP V{0}.{1}) (Bootloader", node.FirmwareVersionMajor, node.FirmwareVersionMinor);
            if (!node.Bootloader)
            {
              line += " NOT";
            }
            line += " active)";
          }
          if (node.FlashOffset > 0)
          {
            line += string.Format(" (0x{0:X8})", node.FlashOffset);
          }
          PublishMessage(line);
        }
        var nodesDictionary = BootloaderCommon.BuildDictionaryFromNodes(nodes);

        if (!VerifyOnly)
        {
          PublishMessage("Clear EEPROM...");
          // The erase request covers exactly the image range, length bytes from its start address,
          // and is given a 2000 ms timeout.
          responses.ClearEeprom(BootloaderTxRx.SendReceive(comm, commands.ClearEeprom(flashImage.StartAddress, (uint)length), identifier, nodesDictionary, 2000));

          // Polls the erase state up to ten times, pausing 200 ms after each negative answer. That
          // adds about two seconds of waiting before the eleventh pass of the loop (q == 10)
          // throws.
          for (int q = 0; q <= 10; q++)
          {
            if (q == 10)
            {
              throw new BootloaderException("Failed to clear EEPROM.");
            }
            PublishMessage(string.Format("Query EEPROM erase state ({0}/{1})...", q + 1, 10));
            if (responses.QueryEraseStatus(BootloaderTxRx.SendReceive(comm, commands.QueryEraseStatus(), identifier, nodesDictionary, BootloaderCommon.DefaultTimeout)))
            {
              break;
            }
            else
            {
              Thread.Sleep(200);
            }
          }

          DateTime start = DateTime.Now;
          PublishMessage("Write and verify...");
          int percent;
          int lastPercentPublished = -1;
          // Every chunk is exactly 32 bytes because length is a multiple of 32, and its target
          // address is StartAddress plus the offset j.
          for (int j = 0; j < length;)
          {
            byte[] data = flashImage.Data.Skip(j).Take(32).ToArray();
            responses.WriteAndVerify(BootloaderTxRx.SendReceive(comm, commands.WriteAndVerify(flashImage.StartAddress + (uint)j, data), identifier, nodesDictionary, BootloaderCommon.DefaultTimeout));
            j += data.Length;

            // Each multiple of 10 percent is published once. With 96 bytes, the values are 33, 66
            // and 100, so only "100 %" is shown.
            percent = 100 * j / length;
            if (percent != lastPercentPublished)
            {
              if ((percent > 0) && (percent % 10 == 0))
              {
                PublishMessage(string.Format("{0} % completed.", percent));
              }
              lastPercentPublished = percent;
            }
          }
          // The rate covers only the write-and-verify loop, not the erase.
          double seconds = DateTime.Now.Subtract(start).TotalSeconds;
          PublishMessage(string.Format("Transfer rate [KiB/s]: {0:F1}", (length / 1024.0) / seconds));

          // Reset is skipped when a custom bootloader follows; the start command at the end is
          // then the last request sent to the nodes.
          if (!StartCustomBootloader)
          {
            Reset(comm, commands, responses, identifier, nodesDictionary);
          }
        }

        if (StartCustomBootloader)
        {
          PublishMessage("Application version not verified (custom bootloader used).");
        }
        else
        {
          int versionMajor;
          int versionMinor;
          // If no version can be parsed from the module id text, the check is skipped with a
          // message instead of failing the run.
          if (BootloaderCommon.ParseUserText(userText, out versionMajor, out versionMinor))
          {
            int cntDeviceWithWrongVersion = VerifyApplicationVersion(comm, commands, responses, identifier, nodesDictionary, versionMajor, versionMinor);
            if (cntDeviceWithWrongVersion == 0)
            {
              PublishMessage(string.Format("Application version (V{0}.{1}) successfully verified for all nodes.", versionMajor, versionMinor));
            }
            else
            {
              string nodeWord = cntDeviceWithWrongVersion == 1 ? "node" : "nodes";
              throw new BootloaderException(string.Format("Failed to verify application version for {0} {1}.", cntDeviceWithWrongVersion, nodeWord));
            }
          }
          else
          {
            PublishMessage("Failed to parse application version.");
          }
        }

        if (StartCustomBootloader)
        {
          PublishMessage(string.Format("Start custom bootloader (0x{0:X8})...", flashImage.StartAddress));
          responses.StartCustomBootloader(BootloaderTxRx.SendReceive(comm, commands.StartCustomBootloader(flashImage.StartAddress), identifier, nodesDictionary, 2000));
        }

        PublishMessage("Operation completed.");
      }
      catch (Exception e)
      {
        PublishMessage(e.Message);
        throw;
      }
      finally
      {
        comm.Close();
      }
    }

    /// <summary>
    /// Sends one QueryEraseStatus request and collects every frame received within 200 ms, sleeping
    /// 1 ms whenever nothing is pending; each frame is decoded into a NodeInfo.
    /// </summary>
    List<NodeInfo> DetectNodes(IComm comm, FdCanStandardBootloaderCommands commands, FdCanStandardBootloaderResponses responses, Identifier identifier)
    {
      comm.WriteMessage(BootloaderCommon.BuildMessage(commands.QueryEraseStatus(), identifier));

      List<NodeInfo> list = new List<NodeInfo>();
      DateTime start = DateTime.Now;
      FdCanMessage rxMessage;
      NodeInfo nodeInfo;
      while (DateTime.Now.Subtract(start).TotalMilliseconds < 200)
      {
        if (comm.ReadMessage(out rxMessage))
        {
          nodeInfo = responses.QueryEraseStatus(rxMessage);
          // Turns the reported offset into an absolute address: 0xFF maps to 0x08120000, and any
          // other value n maps to 0x08000000 + 2048 * n, so 3 gives 0x08001800.
          nodeInfo.FlashOffset = nodeInfo.FlashOffset == 0xFF ? 0x08120000u : 0x08000000u + 2048u * nodeInfo.FlashOffset;
          list.Add(nodeInfo);
        }
        else
        {
          Thread.Sleep(1);
        }
      }

      return list;
    }

    /// <summary>
    /// Queries the nodes again and counts those whose major or minor version differs from the
    /// expected one, publishing a line for each. Only the responses that were returned are counted.
    /// </summary>
    int VerifyApplicationVersion(IComm comm, FdCanStandardBootloaderCommands commands, FdCanStandardBootloaderResponses responses, Identifier identifier, Dictionary<uint, bool> nodesDictionary, int versionMajor, int versionMinor)
    {
      List<FdCanMessage> rxMessages = BootloaderTxRx.SendReceive(comm, commands.QueryEraseStatus(), identifier, nodesDictionary, BootloaderCommon.DefaultTimeout);
      int cntDevicesWithWrongVersion = 0;
      foreach (var rxMessage in rxMessages)
      {
        NodeInfo nodeInfo = responses.QueryEraseStatus(rxMessage);
        if (nodeInfo.FirmwareVersionMajor != versionMajor || nodeInfo.FirmwareVersionMinor != versionMinor)
        {
          PublishMessage(string.Format("Failed to verify application version for node 0x{0:X8} ({1}) (read V{2}.{3}, expected V{4}.{5})", nodeInfo.Id, BootloaderCommon.BoolToIdentifier(nodeInfo.IsExtendedId), nodeInfo.FirmwareVersionMajor, nodeInfo.FirmwareVersionMinor, versionMajor, versionMinor));
          cntDevicesWithWrongVersion++;
        }
      }
      return cntDevicesWithWrongVersion;
    }

    void Reset(IComm comm, FdCanStandardBootloaderCommands commands, FdCanStandardBootloaderResponses responses, Identifier identifier, Dictionary<uint, bool> nodesDictionary)
    {
      PublishMessage("Reset microcontroller(s)...");
      // The wait time comes from the nodes' reset response, so Reset returns only after that
      // delay.
      int delayTimeInMs = responses.ResetMicrocontroller(BootloaderTxRx.SendReceive(comm, commands.ResetMicrocontroller(), identifier, nodesDictionary, BootloaderCommon.DefaultTimeout));
      PublishMessage(string.Format("Wait {0} ms until reset is completed...", delayTimeInMs));
      Thread.Sleep(delayTimeInMs);
    }

    /// <summary>
    /// Removes a "key=value" pair from a semicolon-separated string and returns the result.
    /// </summary>
    string RemoveKeyValuePair(string text, string key)
    {
      // Entries are trimmed and kept when they do not start with key. For example, "ip=x; a=1;
      // b=2" with key ip builds "a=1; b=2; ", which is trimmed to "a=1; b=2;"; Substring then
      // drops the final semicolon and returns "a=1; b=2".
      key = key.Trim();
      string[] split = text.Split(';');
      string res = string.Empty;
      foreach (string s in split)
      {
        if (!s.Trim().StartsWith(key))
        {
          res += s.Trim() + "; ";
        }
      }
      res = res.Trim();
      return res.Substring(0, res.Length - 1);
    }
  }
}
