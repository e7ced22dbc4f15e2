/*
 * Sends one request frame and collects exactly one reply from each expected node, keyed by ID and
 * mapped to the expected extended-ID flag. Receive polls the interface until every expected node
 * has answered or the timeout has elapsed. It throws on replies from unknown IDs, on a second
 * reply from a node that already answered, and on replies whose ID type differs from the expected
 * one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RENDANOR.masp1.Shared;

namespace BelriRel
{
    internal class BootloaderTxRx : Notifier
    {
        public static List<FdCanMessage> SendReceive(IComm comm, DlcAndData dlcAndData, Identifier identifier, Dictionary<uint, bool> nodes, int responseTimeoutInMs)
        {
            Send(comm, dlcAndData, identifier);
            return Receive(comm, nodes, responseTimeoutInMs);
        }

        public static void Send(IComm comm, DlcAndData dlcAndData, Identifier identifier)
        {
            FdCanMessage tx = BootloaderCommon.BuildMessage(dlcAndData, identifier);
            comm.WriteMessage(tx);
        }

        public static List<FdCanMessage> Receive(IComm comm, Dictionary<uint, bool> nodes, int timeoutInMs, bool allNodesMustRespond = true)
        {
            List<FdCanMessage> messages = new List<FdCanMessage>();
            // Works on a copy so the caller's node set is not changed; an empty set returns an
            // empty list without reading.
            Dictionary<uint, bool> nodes_tmp = new Dictionary<uint, bool>(nodes);

            DateTime start = DateTime.Now;
            while (nodes_tmp.Count > 0)
            {
                // The timeout counts from entry into Receive, not from the last reply.
                if (DateTime.Now.Subtract(start).TotalMilliseconds > timeoutInMs)
                {
                    // When every node must answer, each missing ID is published before the
                    // exception; otherwise the loop ends and the replies gathered so far are
                    // returned.
                    if (allNodesMustRespond)
                    {
                        foreach (KeyValuePair<uint, bool> node in nodes_tmp)
                        {
                            PublishMessage(string.Format("No response from node 0x{0:X8}.", node.Key));
                        }

                        throw new BootloaderException(string.Format("RX timeout, response from {0} node(s) missing.", nodes_tmp.Count));
                    }
                    else
                    {
                        // stop waiting, return what we got so far
                        break;
                    }
                }

                if (comm.ReadMessage(out FdCanMessage rx))
                {
                    if (nodes_tmp.ContainsKey(rx.Id))
                    {
                        if (nodes_tmp[rx.Id] != rx.IsExtendedId)
                        {
                            throw new BootloaderException(string.Format("Invalid frame format detected (node 0x{0:X8}).", rx.Id));
                        }
                        // Removing the node means any later reply from it is treated as
                        // unexpected.
                        nodes_tmp.Remove(rx.Id);

                        messages.Add(rx);
                    }
                    else
                    {
                        throw new BootloaderException(string.Format("Unexpected response detected (node 0x{0:X8}).", rx.Id));
                    }
                }
                else
                {
                    // A short sleep keeps the poll loop from spinning while no frame is pending.
                    Thread.Sleep(1);
                }
            }

            return messages;
        }
    }
}
