/*
 * Console command that, once DebugCommand allows it and a world is connected, logs this process's
 * role, session id and changed-object queue, then socket figures for each ready peer, then a
 * summary of the loaded settlers' ZDOs with the five largest. Each settler's ZDO is measured by
 * serializing it into one reused ZPackage, so the sizes are stored-state snapshots, not traffic.
 * Every line goes through Print, which writes to the in-game console when one exists and always to
 * the log.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Innangard.Merchant;
using Innangard.Trade;
using Innangard.UI;

namespace Innangard
{
    /// <summary>
    /// `inn.net` -- what the connection is actually doing and where game state lives
    /// (0.6.1).
    /// </summary>
    internal sealed class NetworkDiagnosticsCommand : ConsoleCommand
    {
        public override string Name { get { return "inn.net"; } }
        public override string Help { get { return "- log network queues, resident ownership and replicated data sizes"; } }
        public override bool IsCheat { get { return false; } }
        public override bool IsSecret { get { return true; } }

        public override void Run(string[] args)
        {
            if (!DebugCommand.Allowed(Name)) return;
            if (!ZNet.instance || ZDOMan.instance == null) { Print("no world is connected."); return; }

            long session = ZDOMan.GetSessionID();
            Print("0.6.1; " + (ZNet.instance.IsDedicated() ? "dedicated server" : ZNet.instance.IsServer() ? "host" : "client")
                  + $"; local peer {session}; changed-object queue {ZDOMan.instance.GetClientChangeQueue()}.");

            foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
            {
                // Peers without a socket or not yet ready are skipped, because the quality and
                // queue calls below read from the socket.
                if (peer == null || peer.m_socket == null || !peer.IsReady()) continue;
                int pingMs; float quality, remoteQuality, sendBps, recvBps;
                peer.m_socket.GetConnectionQuality(out quality, out remoteQuality, out pingMs, out sendBps, out recvBps);
                Print($"peer {peer.m_uid}: send queue {peer.m_socket.GetSendQueueSize()} bytes, "
                      + $"ping {pingMs} ms, sending {sendBps:0} B/s, receiving {recvBps:0} B/s.");
            }

            int simulated = 0, priority = 0;
            long totalBytes = 0;
            var rows = new List<(string name, long owner, ZDO.ObjectType type, int bytes)>();
            var package = new ZPackage();
            foreach (SettlerController settler in SettlerController.Instances)
            {
                if (settler == null || !settler.IsValidSettler) continue;
                ZDO z = settler._nview.GetZDO();
                // Counts residents whose ZDO this process owns, meaning it runs their simulation
                // here.
                if (z.IsOwner()) simulated++;
                if (z.Type == ZDO.ObjectType.Prioritized) priority++;
                package.Clear();
                // The package is cleared just before this, so Size gives this ZDO alone; without
                // the Clear each size would include every earlier settler.
                z.Serialize(package);
                int bytes = package.Size();
                // A long total, so many large payloads cannot overflow an int sum.
                totalBytes += bytes;
                rows.Add((settler.PanelName, z.GetOwner(), z.Type, bytes));
            }
            Print($"{rows.Count} loaded resident(s), {simulated} simulated here, {priority} with priority; "
                  + $"{totalBytes} bytes of resident ZDO payload in total (includes packs; excludes message headers). "
                  + "These are snapshot sizes, not bytes sent per second.");
            // Sorts largest first: sizes 120, 900 and 400 become 900, 400, 120.
            rows.Sort((left, right) => right.bytes.CompareTo(left.bytes));
            // Prints at most five rows, or fewer when fewer residents are loaded.
            for (int i = 0; i < rows.Count && i < 5; i++)
            {
                var row = rows[i];
                Print($"  {row.name}: owner {row.owner}, type {row.type}, {row.bytes} bytes.");
            }
            Print("Repeat while the fault is happening on the first player's game, the second player's game and "
                  + "the server. Keep each full LogOutput.log; a single empty queue does not rule out congestion.");
        }

        private static void Print(string message)
        {
            string line = "Innangard[net]: " + message;
            // The console may be absent, for example on a dedicated server, so the log line below
            // is written either way.
            if (Console.instance) Console.instance.Print(line);
            Jotunn.Logger.LogInfo(line);
        }
    }
}
