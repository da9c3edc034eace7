using System;
using System.Collections.Generic;
using System.Text;
using Jotunn;
using UnityEngine;

namespace Innangard;

/// <summary>
/// The state a settlement has learned over its life, carried through the grave.
///
/// When a settlement is let go, a fixed list of its keys is read off the
/// stone's ZDO, packed smallest first within a size budget, compressed and
/// written as hex onto a vacancy ZDO at the old ground. A stone raised there
/// later takes the record back and sets only the values it has none of.
/// </summary>
internal static class SettlementState
{
    // The most the kept values may add up to.
    private const int Budget = 24000;

    // Built once, not on every look.
    private static List<string> _every;

    /// <summary>
    /// Both keys live on the vacancy ZDO, not on the stone. The code matches a vacancy to its
    /// settlement, and the state holds the packed hex.
    /// </summary>
    private const string CodeKey = "inn_vacancy_code";
    private const string StateKey = "inn_vacancy_state";

    /// <summary>
    /// These are the carried keys: each name in Names with its "_u" and "_i" forms, plus one
    /// "inn_net_mode_" key per stock category. With N names and C categories that is 3N + C keys.
    /// Only these are packed, and only these are ever restored, so removing a name also stops older
    /// records from restoring it.
    /// </summary>
    private static List<string> Every
    {
        get
        {
            if (_every != null) return _every;
            // The capacity is only a starting size; the list grows as needed.
            var names = new List<string>(Names.Length * 2 + 32);
            foreach (var name in Names)
            {
                names.Add(name);
                names.Add(name + "_u");
                names.Add(name + "_i");
            }
            foreach (var category in Enum.GetNames(typeof(StockCategories.Kind)))
                names.Add("inn_net_mode_" + category);
            _every = names;
            return names;
        }
    }

    /// <summary>
    /// Returns the first valid vacancy whose code matches, or null. Each call walks every vacancy
    /// ZDO the scan returns.
    /// </summary>
    private static ZDO VacancyOf(string code)
    {
        foreach (var zdo in ZdoScan.AllNow("Innangard_Vacancy", 0.5f))
            if (zdo != null && zdo.IsValid() && zdo.GetString(CodeKey, string.Empty) == code)
                return zdo;
        return null;
    }

    /// <summary>
    /// Lodge a vacant commune's learned state in the world, for the stone
    /// raised on the old ground to take back. A state found waiting is
    /// overwritten.
    /// </summary>
    internal static void Leave(string code, Vector3 at, string hex)
    {
        // An empty code or state, or no ZDO manager yet, writes nothing.
        if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(hex) || ZDOMan.instance == null) return;
        var zdo = VacancyOf(code);
        if (zdo == null)
        {
            // Persistent keeps the vacancy in the saved world. The code is set only at creation,
            // since it is what VacancyOf matches on.
            zdo = ZDOMan.instance.CreateNewZDO(at, "Innangard_Vacancy".GetStableHashCode());
            zdo.Persistent = true;
            zdo.Distant = true;
            zdo.Set(CodeKey, code);
        }
        else if (!zdo.IsOwner())
        {
            // Take ownership before overwriting the state of a vacancy another peer holds.
            zdo.SetOwner(ZDOMan.GetSessionID());
        }
        zdo.Set(StateKey, hex);
    }

    /// <summary>
    /// Take a vacant commune's state back out of the world, destroying it, so
    /// the stone raised on the old ground carries it home. Empty when nothing
    /// of that code is waiting.
    /// </summary>
    internal static string Collect(string code)
    {
        // Reading and then destroying means a record can be collected once; a second call for the
        // same code returns empty.
        var zdo = VacancyOf(code);
        if (zdo == null) return string.Empty;
        var hex = zdo.GetString(StateKey, string.Empty);
        // Ownership is claimed before the destroy.
        if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
        ZDOMan.instance.DestroyZDO(zdo);
        return hex;
    }

    /// <summary>
    /// Returns empty when the stone is null or carries none of the keys. The budget counts
    /// Entry.Size estimates, not the compressed output.
    /// </summary>
    internal static string Pack(ZDO zdo)
    {
        if (zdo == null) return string.Empty;

        var entries = new List<Entry>();
        foreach (var name in Every)
        {
            var entry = Read(zdo, name);
            if (entry != null) entries.Add(entry);
        }
        if (entries.Count == 0) return string.Empty;

        // Smallest first, so the common case survives whatever size it meets.
        entries.Sort((a, b) => a.Size.CompareTo(b.Size));

        var package = new ZPackage();
        var kept = new List<Entry>();
        var size = 0;
        // In ascending order, once one entry overflows every later one would too, so skipping and
        // stopping keep the same set. For example, sizes 8, 8, 16 and 23990 keep the first three
        // (32) and drop the last, since 32 + 23990 = 24022 exceeds 24000.
        foreach (var entry in entries)
        {
            if (size + entry.Size > Budget) continue;
            size += entry.Size;
            kept.Add(entry);
        }

        package.Write(kept.Count);
        // Each entry is laid out as name, kind byte, value. Restore reads in exactly this order,
        // so both must change together.
        foreach (var entry in kept)
        {
            package.Write(entry.Name);
            package.Write((byte)entry.Type);
            switch (entry.Type)
            {
                case Kind.Int:    package.Write((int)entry.Value); break;
                case Kind.Float:  package.Write((float)entry.Value); break;
                case Kind.Long:   package.Write((long)entry.Value); break;
                case Kind.Text:   package.Write((string)entry.Value); break;
                case Kind.Point:  package.Write((Vector3)entry.Value); break;
                case Kind.Turn:   package.Write((Quaternion)entry.Value); break;
                // Only Bytes reaches here, since Read produces no other kind.
                default:          package.Write((byte[])entry.Value); break;
            }
        }

        // Two layers: ZDO bytes are not a printable string, and a long run of
        // a few repeated values is exactly what a compressor is for.
        var wrapped = new ZPackage();
        wrapped.WriteCompressed(package);
        var bytes = wrapped.GetArray();
        var hex = new StringBuilder(bytes.Length * 2);
        // Two lowercase hex digits per byte keep the string even in length, which Restore checks.
        for (var i = 0; i < bytes.Length; i++) hex.Append(bytes[i].ToString("x2"));

        Diagnostics.Log($"Innangard[trade]: kept {kept.Count} of {entries.Count} settlement values for the stone's ground " +
                        $"({hex.Length / 2} bytes)");
        return hex.ToString();
    }

    /// <summary>
    /// Read a carried record onto a stone. Only values the stone has none of
    /// are set.
    /// </summary>
    internal static void Restore(ZDO zdo, string hex)
    {
        // A null stone, an empty record or an odd-length string does nothing.
        if (zdo == null || string.IsNullOrEmpty(hex) || (hex.Length & 1) != 0) return;
        try
        {
            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);

            // This undoes the WriteCompressed in Pack.
            var package = new ZPackage(bytes).ReadCompressedPackage();
            var count = package.ReadInt();
            var applied = 0;
            for (var i = 0; i < count; i++)
            {
                var name = package.ReadString();
                var kind = (Kind)package.ReadByte();
                object value;
                switch (kind)
                {
                    case Kind.Int:   value = package.ReadInt(); break;
                    case Kind.Float: value = package.ReadSingle(); break;
                    case Kind.Long:  value = package.ReadLong(); break;
                    case Kind.Text:  value = package.ReadString(); break;
                    case Kind.Point: value = package.ReadVector3(); break;
                    case Kind.Turn:  value = package.ReadQuaternion(); break;
                    case Kind.Bytes: value = package.ReadByteArray(); break;
                    // An unknown kind leaves the value's length unknown, so reading stops. Values
                    // already written stay, and no summary is logged.
                    default: return;
                }
                // Only what the new stone has nothing of: a value already on
                // it wins.
                if (!Every.Contains(name) || Read(zdo, name) != null) continue;
                Write(zdo, name, kind, value);
                applied++;
            }
            Diagnostics.Log($"Innangard[trade]: the stone raised on the old ground took back {applied} settlement values");
        }
        catch (Exception e)
        {
            // Malformed hex or a truncated package lands here. Anything written before the failure
            // stays on the stone.
            Jotunn.Logger.LogWarning("Innangard: could not read back a settlement's kept state: " + e.Message);
        }
    }

    /// <summary>
    /// Returns the first kind found in the order checked, so a key present under more than one kind
    /// is carried as the first. Size is a rough cost: 8 for an int or float, and 8 plus two per
    /// character for text.
    /// </summary>
    private static Entry Read(ZDO zdo, string name)
    {
        if (zdo.GetInt(name, out var i)) return new Entry { Name = name, Type = Kind.Int, Value = i, Size = 8 };
        if (zdo.GetFloat(name, out var f)) return new Entry { Name = name, Type = Kind.Float, Value = f, Size = 8 };
        if (zdo.GetString(name, out var s)) return new Entry { Name = name, Type = Kind.Text, Value = s, Size = 8 + s.Length * 2 };
        if (zdo.GetVec3(name, out var p)) return new Entry { Name = name, Type = Kind.Point, Value = p, Size = 20 };
        var q = default(Quaternion);
        if (zdo.GetQuaternion(name, ref q)) return new Entry { Name = name, Type = Kind.Turn, Value = q, Size = 24 };
        if (zdo.GetByteArray(name, out var b) && b != null)
            return new Entry { Name = name, Type = Kind.Bytes, Value = b, Size = 8 + b.Length };
        // A long that reads the same under two defaults is set.
        var l = zdo.GetLong(name, 0L);
        // An unset long returns each default, 0 and then 1, so the two differ. A set one, even 0,
        // returns itself twice.
        if (l == zdo.GetLong(name, 1L))
            return new Entry { Name = name, Type = Kind.Long, Value = l, Size = 16 };
        return null;
    }

    /// <summary>
    /// This must cover every kind Read produces; the default handles Bytes.
    /// </summary>
    private static void Write(ZDO zdo, string name, Kind type, object value)
    {
        switch (type)
        {
            case Kind.Int:    zdo.Set(name, (int)value); break;
            case Kind.Float:  zdo.Set(name, (float)value); break;
            case Kind.Long:   zdo.Set(name, (long)value); break;
            case Kind.Text:   zdo.Set(name, (string)value); break;
            case Kind.Point:  zdo.Set(name, (Vector3)value); break;
            case Kind.Turn:   zdo.Set(name, (Quaternion)value); break;
            default:          zdo.Set(name, (byte[])value); break;
        }
    }

    // Everything the settlement has learned of its own.
    private static readonly string[] Names =
    {
        // The commune's own record.
        "inn_settlement_name", "inn_settlement_name_auto", "inn_settlement_pin", "inn_settlement_tier",
        "inn_settlement_roster", "inn_settlement_roster_rev",
        // Named places.
        "inn_areas", "inn_areas_rev",
        // The home stores' ledger.
        "inn_ledger", "inn_ledger_rev", "inn_ledger_migrated",
        // Stock targets, recipes and recruitment.
        "inn_farmer_stock_targets", "inn_known_recipes", "inn_next_settler", "inn_recruitment_count",
        // The settlement's ground.
        "inn_radius", "inn_hazards", "inn_way_out", "inn_never_cut",
        "inn_station_off",
        // Storage plans.
        "inn_chest_plan", "inn_chest_plan_full", "inn_chest_plan_day",
        "inn_chest_plan_changes", "inn_chest_plan_applied", "inn_chest_plan_release",
        "inn_chest_plan_kept", "inn_chest_plan_yours", "inn_chest_plan_waiting",
        "inn_chest_plan_short", "inn_chest_plan_extent", "inn_chest_plan_seen",
        "inn_chest_plan_handover", "inn_chest_plan_putback",
        // Storages.
        "inn_storage", "inn_storage_pos", "inn_storage_prefab", "inn_storage_creator",
        // Intakes.
        "inn_intake_frithstone", "inn_intake_roles", "inn_intake_decided",
        "inn_intake_frithstone_pos", "inn_intake_frithstone_creator", "inn_intake_version",
        // Doors and patrol routes.
        "inn_gateway_doors", "inn_gateway_doors_configured", "inn_gateway_doors_identity",
        "inn_patrol_route", "inn_patrol_route_configured", "inn_patrol_route_identity",
        // The guard shift.
        "inn_guard_patrol_route", "inn_guard_patrol_configured",
        "inn_guard_shift_start", "inn_guard_shift_end", "inn_guard_shift_initialized",
        // Trade, routes, caravans and the network.
        "inn_settlement_imports", "inn_settlement_deals", "inn_settlement_dealpay", "inn_settlement_dock",
        "inn_settlement_roads", "inn_settlement_road_cells", "inn_settlement_incoming", "inn_settlement_returned",
        "inn_settlement_transit", "inn_settlement_heldsnap", "inn_settlement_heldsnap_at",
        "inn_settlement_takein_at", "inn_no_overland_code",
        "inn_route_segments_seen", "inn_route_vias", "inn_sea_ship",
        "inn_caravan_sched", "inn_caravan_left", "inn_caravan_backhaul", "inn_caravan_carryback",
        "inn_caravan_capacity", "inn_caravan_animals", "inn_caravan_animals_out",
        "inn_caravan_animals_n", "inn_caravan_animals_outn", "inn_caravan_animals_gen",
        "inn_net_hub", "inn_net_last", "inn_net_note", "inn_net_stage",
        "inn_net_reserved", "inn_net_reserved_at", "inn_net_need_items",
        "inn_net_need_pools", "inn_net_held_items", "inn_net_held_kinds",
        "inn_net_dock_items", "inn_net_pop", "inn_net_at",
        // Expeditions and crews.
        "inn_utangard", "inn_utangard_from", "inn_utangard_rank", "inn_utangard_trips", "inn_utangard_held",
        "inn_utangard_rest_until", "inn_utangard_told_back", "inn_utangard_left_to_ask", "inn_utangard_low_since",
        "inn_utangard_low_warned", "inn_utangard_food_seen", "inn_exp_back", "inn_exp_party", "inn_exp_last",
        "inn_exp_note", "inn_exp_note_args", "inn_exp_last_said", "inn_exp_last_at", "inn_exp_pending",
        "inn_crew_rations", "inn_crew_rations_at", "inn_crew_rations_due", "inn_crew_rations_town",
        "inn_crew_spare_seen",
        // Clan links.
        "inn_clan_name", "inn_clan_id", "inn_settlement_clan_id",
        "inn_clan_join_request", "inn_clan_join_request_by", "inn_clan_founder", "inn_clan_members",
        "inn_clan_invitations", "inn_clan_applications", "inn_clan_members_rev", "inn_clan_members_ver",
        "inn_clan_successor", "inn_clan_event_seq", "inn_clan_events", "inn_clan_diplomacy",
        "inn_clan_defense_calls", "inn_clan_snapshot", "inn_clan_snapshot_id", "inn_clan_snapshot_rev",
        "inn_clan_trade_sharing", "inn_clan_war_participants", "inn_clan_raid_windows",
        "inn_clan_pending_relationship_notices", "inn_clan_relationship_notice_seq",
        "inn_clan_received_relationship_seq", "inn_clan_pending_village_links",
        "inn_clan_left_on_purpose",
        // Raid marks.
        "inn_raid_mark_clan", "inn_raid_mark_until", "inn_raid_mark_raiders", "inn_raid_mark_defenders",
    };

    /// <summary>
    /// Size is used only to fit the budget and is never written.
    /// </summary>
    private sealed class Entry
    {
        internal string Name;
        internal Kind Type;
        internal object Value;
        internal int Size;
    }

    /// <summary>
    /// These byte values are stored in records waiting on vacancies. Renumbering one would make
    /// older records read as another kind or stop at the unknown-kind check.
    /// </summary>
    private enum Kind : byte
    {
        Int = 1,
        Float = 2,
        Long = 3,
        Text = 4,
        Point = 5,
        Turn = 6,
        Bytes = 7,
    }
}
