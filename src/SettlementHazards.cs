using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Ground a resident had to be rescued from - a bank, a bog, a ledge - remembered on the
    /// settlement's stone ("inn_hazards": "x,y,z,r;..."), and kept out of its workers' areas as
    /// forbidden circles while the config Settlement.RememberBadGround is on. Never forgotten on
    /// its own.
    /// </summary>
    internal static class SettlementHazards
    {
        private const string Key = "inn_hazards";

        /// <summary>Last payload seen per stone and what it parsed to.</summary>
        private static readonly Dictionary<ZDOID, KeyValuePair<string, List<WorkAnchor>>> Cache =
            new Dictionary<ZDOID, KeyValuePair<string, List<WorkAnchor>>>();

        internal static bool Enabled => InnConfig.RememberBadGround == null || InnConfig.RememberBadGround.Value;

        internal static void Remember(Vector3 home, long ownerId, Vector3 point, float radius)
        {
            if (!Enabled) return;
            ZNetView net = Frithstone.FindFor(home, ownerId)?.Net;
            if (net == null || !net.IsValid()) return;
            ZDO zdo = net.GetZDO();
            // Only the stone's owner writes its ZDO; with nobody simulating it this peer takes it.
            if (!zdo.IsOwner())
            {
                if (!Ownership.NobodyIsSimulating(zdo)) return;
                zdo.SetOwner(ZDOMan.GetSessionID());
            }
            List<WorkAnchor> known = Parse(zdo.GetString(Key, string.Empty));
            // A spot already inside a remembered circle only widens that circle.
            for (int i = 0; i < known.Count; i++)
            {
                if (Utils.DistanceXZ(known[i].Position, point) > known[i].Radius) continue;
                if (radius > known[i].Radius) known[i] = new WorkAnchor(known[i].Position, radius, true);
                else return;
                zdo.Set(Key, Write(known));
                return;
            }
            known.Add(new WorkAnchor(point, radius, true));
            zdo.Set(Key, Write(known));
            Diagnostics.Log($"Innangard[rescue]: the settlement keeps its workers off the ground at " +
                $"{point.x:0}/{point.z:0} ({radius:0.0}m); {known.Count} such place(s) now");
        }

        /// <summary>Adds the remembered bad ground round this settlement to a worker's
        /// anchors, as forbidden circles.</summary>
        internal static void KeepOut(List<WorkAnchor> anchors, Vector3 home, long ownerId)
        {
            if (!Enabled) return;
            ZNetView net = Frithstone.FindFor(home, ownerId)?.Net;
            if (net == null || !net.IsValid()) return;
            ZDO zdo = net.GetZDO();
            string payload = zdo.GetString(Key, string.Empty);
            if (payload.Length == 0) return;
            if (!Cache.TryGetValue(zdo.m_uid, out var parsed) || parsed.Key != payload)
            {
                if (Cache.Count >= 16) Cache.Clear();
                parsed = new KeyValuePair<string, List<WorkAnchor>>(payload, Parse(payload));
                Cache[zdo.m_uid] = parsed;
            }
            anchors.AddRange(parsed.Value);
        }

        private static List<WorkAnchor> Parse(string payload)
        {
            List<WorkAnchor> circles = new List<WorkAnchor>();
            if (string.IsNullOrEmpty(payload)) return circles;
            foreach (string entry in payload.Split(';'))
            {
                string[] parts = entry.Split(',');
                if (parts.Length != 4
                    || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                    || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)
                    || !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float r))
                    continue;
                circles.Add(new WorkAnchor(new Vector3(x, y, z), r, true));
            }
            return circles;
        }

        private static string Write(List<WorkAnchor> circles)
        {
            StringBuilder text = new StringBuilder();
            foreach (WorkAnchor c in circles)
            {
                if (text.Length > 0) text.Append(';');
                text.Append(string.Format(CultureInfo.InvariantCulture, "{0:0.0},{1:0.0},{2:0.0},{3:0.0}",
                    c.Position.x, c.Position.y, c.Position.z, c.Radius));
            }
            return text.ToString();
        }
    }
}
