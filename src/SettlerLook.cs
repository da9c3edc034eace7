/*
 * Stores each settler's look (body, hair style, beard style, hair colour, skin tone) in its ZDO
 * through SettlerPersistence, puts it on the character model, and handles rename and look-change
 * requests. A client calls RequestRename or RequestCycleAppearance, which only sends an RPC. The
 * owning peer's RPC handler checks the request, writes the ZDO and reapplies the look.
 * MaintainAppearance is polled. On the owner it rolls a random look the first time one is needed,
 * and on every peer it applies whatever look the ZDO holds. Style lists come from ObjectDB once
 * and are cached statically for all settlers.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    internal sealed class SettlerLook
    {
        /// <summary>
        /// Pairs a label shown to players with the RGB value handed to VisEquipment.
        /// </summary>
        private sealed class Tone
        {
            internal readonly string Name;
            internal readonly Vector3 Value;

            internal Tone(string name, float r, float g, float b)
            {
                Name = name;
                Value = new Vector3(r, g, b);
            }
        }

        // Colours handed to the character model for hair and skin.
        private static readonly Tone[] HairColors =
        {
            new Tone("Black", 0.10f, 0.07f, 0.05f),
            new Tone("Dark brown", 0.24f, 0.12f, 0.06f),
            new Tone("Brown", 0.43f, 0.24f, 0.10f),
            new Tone("Auburn", 0.52f, 0.17f, 0.07f),
            new Tone("Red", 0.72f, 0.24f, 0.07f),
            new Tone("Blond", 0.74f, 0.57f, 0.29f),
            new Tone("Grey", 0.48f, 0.48f, 0.45f),
            new Tone("White", 0.82f, 0.80f, 0.72f),
        };
        /// <summary>
        /// The ZDO keeps only an index into these arrays, and every read goes through Wrap, so any
        /// stored integer lands on a valid entry.
        /// </summary>
        private static readonly Tone[] SkinTones =
        {
            new Tone("Pale", 1.00f, 0.84f, 0.73f),
            new Tone("Fair", 0.88f, 0.67f, 0.53f),
            new Tone("Warm", 0.72f, 0.48f, 0.32f),
            new Tone("Tan", 0.54f, 0.32f, 0.19f),
            new Tone("Deep", 0.32f, 0.17f, 0.09f),
            new Tone("Dark", 0.18f, 0.09f, 0.05f),
        };
        /// <summary>
        /// Shared by every settler and filled on first use after ObjectDB exists. They stay null,
        /// and callers get an empty list, until then.
        /// </summary>
        private static List<ItemDrop> _hairStyles;
        private static List<ItemDrop> _beardStyles;
        /// <summary>
        /// Homes within this distance count as one settlement when checking whether a name is
        /// already taken.
        /// </summary>
        private const float SameSettlement = 6f;

        private readonly SettlerController _settler;
        private VisEquipment _equipment;
        private float _nextLook;
        /// <summary>
        /// int.MinValue marks "nothing applied yet". EnsureAppearance resets to it after rolling a
        /// new look so the next Apply is not skipped.
        /// </summary>
        private int _appliedSignature = int.MinValue;

        internal SettlerLook(SettlerController settler)
        {
            _settler = settler;
        }

        /// <summary>
        /// Clamped to 0 or 1; the labels below read 0 as masculine and 1 as feminine.
        /// </summary>
        private int Body => _settler.Valid
            ? Mathf.Clamp(SettlerPersistence.Of(_settler._nview.GetZDO()).AppearanceBody, 0, 1)
            : 0;

        private string Hair => _settler.Valid
            ? SettlerPersistence.Of(_settler._nview.GetZDO()).AppearanceHair
            : string.Empty;

        private string Beard => _settler.Valid
            ? SettlerPersistence.Of(_settler._nview.GetZDO()).AppearanceBeard
            : string.Empty;

        private int HairColour => _settler.Valid
            ? SettlerPersistence.Of(_settler._nview.GetZDO()).AppearanceHairColour
            : 0;

        /// <summary>
        /// With no valid settler this falls back to index 1, the second skin tone.
        /// </summary>
        private int SkinTone => _settler.Valid
            ? SettlerPersistence.Of(_settler._nview.GetZDO()).AppearanceSkinTone
            : 1;

        internal bool AppearanceSupportsBeard => Body == 0;
        internal string AppearanceBodyLabel => Body == 1 ? "Feminine" : "Masculine";
        internal string AppearanceHairLabel => StyleLabel(HairStyles(), Hair);
        internal string AppearanceBeardLabel => Body == 1 ? "None" : StyleLabel(BeardStyles(), Beard);
        internal string AppearanceHairColorLabel => HairColors[Wrap(HairColour, HairColors.Length)].Name;
        internal string AppearanceSkinToneLabel => SkinTones[Wrap(SkinTone, SkinTones.Length)].Name;

        /// <summary>
        /// Only sends the request with the local player's ID, turning a null name into an empty
        /// one; checking and storing happen on the owner.
        /// </summary>
        internal void RequestRename(string requestedName)
        {
            Player player = Player.m_localPlayer;
            if (!_settler.Valid || player == null || _settler.IsRespawning) return;
            _settler._nview.InvokeRPC("inn_RenameSettler", player.GetPlayerID(), requestedName ?? string.Empty);
        }

        internal void RequestCycleAppearance(SettlerAppearanceField field, int direction)
        {
            Player player = Player.m_localPlayer;
            if (!_settler.Valid || player == null || _settler.IsRespawning) return;
            _settler._nview.InvokeRPC("inn_CycleAppearance", player.GetPlayerID(), (int)field, direction);
        }

        /// <summary>
        /// Acts only on the owner, and only when the sender is really the requesting player and
        /// that player may manage this settler. The sanitized name is written to the ZDO, the
        /// body's display name and the claimed bed's name.
        /// </summary>
        internal void RPC_RenameSettler(long sender, long requesterId, string requestedName)
        {
            if (!_settler._nview.IsOwner() || _settler.IsRespawning ||
                !NetworkRequest.AuthenticatePlayer(sender, requesterId, "resident rename") || !_settler.CanManage(requesterId)) return;
            Player player = Player.GetPlayer(requesterId);
            string name = SettlerController.SanitizeName(requestedName);
            if (string.IsNullOrEmpty(name))
            {
                player?.Message(MessageHud.MessageType.Center, "$inn_look_name_invalid");
                return;
            }
            if (NameTaken(name))
            {
                player?.Message(MessageHud.MessageType.Center, "$inn_look_name_in_use");
                return;
            }
            SettlerPersistence.Of(_settler._nview.GetZDO()).Name = name;
            if (_settler._body != null) _settler._body.m_name = name;
            _settler.Rest.UpdateClaimedBedName();
        }

        /// <summary>
        /// Comparison ignores case, so "Ragna" clashes with an existing "ragna" if that settler's
        /// home lies within SameSettlement.
        /// </summary>
        private bool NameTaken(string name)
        {
            return SettlerController.Instances.Any(other =>
                other != null && other != _settler && other.IsValidSettler &&
                Vector3.Distance(other.HomePosition, _settler.HomePosition) <= SameSettlement &&
                string.Equals(other.PanelName, name, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// EnsureAppearance must succeed first so a look exists to cycle. The field number is
        /// clamped, so out-of-range values become the first or last field.
        /// </summary>
        internal void RPC_CycleAppearance(long sender, long requesterId, int requestedField, int direction)
        {
            if (!_settler._nview.IsOwner() || _settler.IsRespawning ||
                !NetworkRequest.AuthenticatePlayer(sender, requesterId, "resident appearance change") || !_settler.CanManage(requesterId) ||
                !EnsureAppearance()) return;
            var field = (SettlerAppearanceField)Mathf.Clamp(requestedField, 0, 5);
            if (field == SettlerAppearanceField.Randomize)
            {
                Dress(_settler._nview.GetZDO());
                Apply(force: true);
                return;
            }
            // Any non-negative direction steps forward by one; any negative one steps back by one.
            int step = direction >= 0 ? 1 : -1;
            ZDO zdo = _settler._nview.GetZDO();
            switch (field)
            {
                case SettlerAppearanceField.Body:
                {
                    // Wrapping over 2 toggles the body, e.g. 1 + 1 gives 0. Switching to body 1
                    // stores the empty beard choice, so a later switch back starts with no beard.
                    int body = Wrap(Body + step, 2);
                    SettlerPersistence.Of(zdo).AppearanceBody = body;
                    if (body == 1) SettlerPersistence.Of(zdo).AppearanceBeard = NoBeard();
                    break;
                }
                case SettlerAppearanceField.Hair:
                    SettlerPersistence.Of(zdo).AppearanceHair = CycleStyle(HairStyles(), Hair, step);
                    break;
                case SettlerAppearanceField.Beard:
                    // Beard changes are ignored for body 1, matching AppearanceSupportsBeard.
                    if (Body == 0) SettlerPersistence.Of(zdo).AppearanceBeard = CycleStyle(BeardStyles(), Beard, step);
                    break;
                case SettlerAppearanceField.HairColor:
                    SettlerPersistence.Of(zdo).AppearanceHairColour = Wrap(HairColour + step, HairColors.Length);
                    break;
                case SettlerAppearanceField.SkinTone:
                    SettlerPersistence.Of(zdo).AppearanceSkinTone = Wrap(SkinTone + step, SkinTones.Length);
                    break;
            }
            // Forced so the model updates even if the new signature happens to equal the last one.
            Apply(force: true);
        }

        /// <summary>
        /// Runs at most twice a second. Non-owners never roll a look; they only apply one once the
        /// owner has stored it.
        /// </summary>
        internal void MaintainAppearance()
        {
            if (!_settler.Valid || ObjectDB.instance == null || Time.time < _nextLook) return;
            _nextLook = Time.time + 0.5f;
            // The owner stops here while the style lists are still empty.
            if (_settler._nview.IsOwner() && !EnsureAppearance()) return;
            if (SettlerPersistence.Of(_settler._nview.GetZDO()).AppearanceSet) Apply(force: false);
        }

        /// <summary>
        /// False when this peer is not the owner or no styles are loaded; true when a look already
        /// existed or was just rolled.
        /// </summary>
        private bool EnsureAppearance()
        {
            if (!_settler.Valid || !_settler._nview.IsOwner() || HairStyles().Count == 0 || BeardStyles().Count == 0) return false;
            ZDO zdo = _settler._nview.GetZDO();
            if (SettlerPersistence.Of(zdo).AppearanceSet) return true;
            Dress(zdo);
            _appliedSignature = int.MinValue;
            return true;
        }

        /// <summary>
        /// Random.Range with integers excludes the upper bound, so body is 0 or 1 and each index
        /// falls inside its list. Styles are stored by prefab name.
        /// </summary>
        private void Dress(ZDO zdo)
        {
            List<ItemDrop> hair = HairStyles(), beards = BeardStyles();
            if (hair.Count == 0 || beards.Count == 0) return;
            int body = Random.Range(0, 2);
            SettlerPersistence.Of(zdo).AppearanceBody = body;
            SettlerPersistence.Of(zdo).AppearanceHair = hair[Random.Range(0, hair.Count)].gameObject.name;
            SettlerPersistence.Of(zdo).AppearanceBeard = body == 1 ? NoBeard() : beards[Random.Range(0, beards.Count)].gameObject.name;
            SettlerPersistence.Of(zdo).AppearanceHairColour = Random.Range(0, HairColors.Length);
            SettlerPersistence.Of(zdo).AppearanceSkinTone = Random.Range(0, SkinTones.Length);
            SettlerPersistence.Of(zdo).AppearanceSet = true;
        }

        /// <summary>
        /// The signature folds all five fields with multiply-by-397 and XOR. An unchanged look
        /// returns before touching VisEquipment unless forced. Style names reach the model as their
        /// stable hashes, with 0 for an empty name.
        /// </summary>
        private void Apply(bool force)
        {
            _equipment = _equipment ?? _settler.GetComponent<VisEquipment>();
            if (_equipment == null) return;
            int body = Body;
            string hair = Hair ?? string.Empty;
            // Body 1 always uses the empty beard choice, whatever beard the ZDO holds.
            string beard = body == 1 ? NoBeard() : Beard ?? string.Empty;
            int hairColour = Wrap(HairColour, HairColors.Length);
            int skinTone = Wrap(SkinTone, SkinTones.Length);
            int signature = body;
            signature = signature * 397 ^ hair.GetStableHashCode();
            signature = signature * 397 ^ beard.GetStableHashCode();
            signature = signature * 397 ^ hairColour;
            signature = signature * 397 ^ skinTone;
            if (!force && signature == _appliedSignature) return;
            _appliedSignature = signature;
            _equipment.SetModel(body);
            _equipment.SetHairItem(string.IsNullOrEmpty(hair) ? 0 : hair.GetStableHashCode());
            _equipment.SetBeardItem(string.IsNullOrEmpty(beard) ? 0 : beard.GetStableHashCode());
            _equipment.SetHairColor(HairColors[hairColour].Value);
            _equipment.SetSkinColor(SkinTones[skinTone].Value);
        }

        private static List<ItemDrop> HairStyles()
        {
            if (_hairStyles == null && ObjectDB.instance != null) _hairStyles = LoadStyles("Hair");
            return _hairStyles ?? new List<ItemDrop>();
        }

        private static List<ItemDrop> BeardStyles()
        {
            if (_beardStyles == null && ObjectDB.instance != null) _beardStyles = LoadStyles("Beard");
            return _beardStyles ?? new List<ItemDrop>();
        }

        /// <summary>
        /// Takes customization items of the category, drops names containing an underscore, sorts
        /// by name, then moves the first name containing "none" to index 0. If that entry is
        /// already first, nothing moves.
        /// </summary>
        private static List<ItemDrop> LoadStyles(string category)
        {
            var styles = ObjectDB.instance.GetAllItems(ItemDrop.ItemData.ItemType.Customization, category)
                .Where(item => item != null && !item.gameObject.name.Contains("_"))
                .OrderBy(item => item.gameObject.name)
                .ToList();
            int none = styles.FindIndex(item => !string.IsNullOrEmpty(item.gameObject.name) &&
                item.gameObject.name.IndexOf("none", System.StringComparison.OrdinalIgnoreCase) >= 0);
            if (none > 0)
            {
                ItemDrop emptyChoice = styles[none];
                styles.RemoveAt(none);
                styles.Insert(0, emptyChoice);
            }
            return styles;
        }

        /// <summary>
        /// The name of the leading "none" beard when the sorted list has one, otherwise an empty
        /// string.
        /// </summary>
        private static string NoBeard()
        {
            List<ItemDrop> styles = BeardStyles();
            return styles.Count > 0 && styles[0].gameObject.name.IndexOf("none", System.StringComparison.OrdinalIgnoreCase) >= 0
                ? styles[0].gameObject.name
                : string.Empty;
        }

        /// <summary>
        /// A current name not found in the list counts as index 0. With five styles and the current
        /// one at index 4, one step forward gives Wrap(5, 5) = 0.
        /// </summary>
        private static string CycleStyle(List<ItemDrop> styles, string current, int direction)
        {
            if (styles.Count == 0) return current ?? string.Empty;
            return styles[Wrap(IndexOf(styles, current) + direction, styles.Count)].gameObject.name;
        }

        /// <summary>
        /// Index 0 reads "None" only when that entry is the "none" item; other entries read as
        /// 1-based "Style n".
        /// </summary>
        private static string StyleLabel(List<ItemDrop> styles, string current)
        {
            if (styles.Count == 0) return "Unavailable";
            int index = IndexOf(styles, current);
            return index == 0 && styles[0].gameObject.name.IndexOf("none", System.StringComparison.OrdinalIgnoreCase) >= 0
                ? "None"
                : $"Style {index + 1}";
        }

        private static int IndexOf(List<ItemDrop> styles, string current)
        {
            int index = styles.FindIndex(item => item.gameObject.name == current);
            return index < 0 ? 0 : index;
        }

        /// <summary>
        /// Handles negative values: Wrap(-1, 8) = (-1 % 8 + 8) % 8 = 7. A count of zero or less
        /// gives 0.
        /// </summary>
        private static int Wrap(int value, int count)
        {
            return count <= 0 ? 0 : (value % count + count) % count;
        }

        /// <summary>
        /// Copies only when the source already has a look; otherwise the destination is left as it
        /// was.
        /// </summary>
        internal static void CopyAppearanceState(ZDO source, ZDO destination)
        {
            if (source == null || destination == null || !SettlerPersistence.Of(source).AppearanceSet) return;
            SettlerPersistence.Of(destination).AppearanceSet = true;
            SettlerPersistence.Of(destination).AppearanceBody = SettlerPersistence.Of(source).AppearanceBody;
            SettlerPersistence.Of(destination).AppearanceHair = SettlerPersistence.Of(source).AppearanceHair;
            SettlerPersistence.Of(destination).AppearanceBeard = SettlerPersistence.Of(source).AppearanceBeard;
            SettlerPersistence.Of(destination).AppearanceHairColour = SettlerPersistence.Of(source).AppearanceHairColour;
            SettlerPersistence.Of(destination).AppearanceSkinTone = SettlerPersistence.Of(source).AppearanceSkinTone;
        }
    }
}
