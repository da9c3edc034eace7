/*
 * Implements the inn.net console command, which writes a network snapshot to the console and the
 * log: this game's role and session id, the changed-object queue, then send queue, ping and rates
 * for each ready peer. It then serialises the ZDO of every valid loaded resident to measure its
 * size, counts how many this game owns and how many are prioritized, and lists the five largest.
 * It needs a connected world and says so otherwise.
 */
using System;
using System.Collections.Generic;
using Jotunn;
using Jotunn.Entities;

namespace Innangard
{
    internal sealed class NetworkDiagnosticsCommand : ConsoleCommand
    {
        public override string Name { get { return "inn.net"; } }

        public override string Help
        {
            get { return "- log network queues, resident ownership and replicated data sizes"; }
        }

        public override bool IsCheat { get { return false; } }

        public override void Run(string[] args)
        {
            if (ZNet.instance == null || ZDOMan.instance == null)
            {
                Print("no world is connected.");
                return;
            }

            // A dedicated server is also a server, so it is tested first; a non-dedicated server
            // is a host, and anything else is a client.
            long peer = ZDOMan.GetSessionID();
            Print("0.4.2; "
                + (ZNet.instance.IsDedicated() ? "dedicated server"
                    : (ZNet.instance.IsServer() ? "host" : "client"))
                + "; local peer " + peer + "; changed-object queue "
                + ZDOMan.instance.GetClientChangeQueue() + ".");

            foreach (ZNetPeer connected in ZNet.instance.GetConnectedPeers())
            {
                // Peers without a socket or not yet ready are skipped, since their connection
                // figures cannot be read.
                if (connected == null || connected.m_socket == null || !connected.IsReady())
                    continue;

                int ping;
                float localQuality;
                float remoteQuality;
                float sendRate;
                float receiveRate;
                connected.m_socket.GetConnectionQuality(out localQuality, out remoteQuality,
                    out ping, out sendRate, out receiveRate);
                Print("peer " + connected.m_uid + ": send queue "
                    + connected.m_socket.GetSendQueueSize() + " bytes, "
                    + "ping " + ping + " ms, sending " + sendRate.ToString("0")
                    + " B/s, receiving " + receiveRate.ToString("0") + " B/s.");
            }

            int owned = 0;
            int withPriority = 0;
            long totalPayload = 0;
            // Per resident: panel name, owner id, object type and serialised size in bytes.
            var payloads
                = new List<Tuple<string, long, ZDO.ObjectType, int>>();
            // One package is reused and cleared before each resident, so Size measures that
            // resident's ZDO alone.
            var package = new ZPackage();
            foreach (SettlerController controller in SettlerController.Instances)
            {
                if (controller == null || !controller.IsValidSettler)
                    continue;

                ZDO zdo = controller._nview.GetZDO();
                // Owning the ZDO means this game simulates the resident, which the summary reports
                // as "simulated here".
                if (zdo.IsOwner())
                    ++owned;
                if (zdo.Type == ZDO.ObjectType.Prioritized)
                    ++withPriority;

                package.Clear();
                zdo.Serialize(package);
                int size = package.Size();
                totalPayload += size;
                payloads.Add(new Tuple<string, long, ZDO.ObjectType, int>(
                    controller.PanelName, zdo.GetOwner(), zdo.Type, size));
            }

            Print(payloads.Count + " loaded resident(s), " + owned
                + " simulated here, " + withPriority + " with priority; "
                + totalPayload + " bytes of resident ZDO payload in total "
                + "(includes packs; excludes message headers). These are "
                + "snapshot sizes, not bytes sent per second.");
            // Sorts by size, largest first, by comparing right to left; sizes 300, 900 and 500
            // come out as 900, 500, 300, and the loop below prints at most five.
            payloads.Sort(delegate(
                Tuple<string, long, ZDO.ObjectType, int> left,
                Tuple<string, long, ZDO.ObjectType, int> right)
            {
                return right.Item4.CompareTo(left.Item4);
            });
            for (int i = 0; i < payloads.Count && i < 5; i++)
                Print("  " + payloads[i].Item1 + ": owner " + payloads[i].Item2
                    + ", type " + payloads[i].Item3 + ", " + payloads[i].Item4
                    + " bytes.");
            Print("Repeat while the fault is happening on the first player's game, "
                + "the second player's game and the server. Keep each full "
                + "LogOutput.log; a single empty queue does not rule out "
                + "congestion.");
        }

        /// <summary>
        /// Prefixes each message and sends it to the console, when one exists, and to the log.
        /// </summary>
        private static void Print(string message)
        {
            string line = "Innangard[net]: " + message;
            Console.instance?.Print(line);
            Logger.LogInfo(line);
        }
    }
}
