using Jotunn;
using UnityEngine;
using UnityEngine.AI;
using Splatform;

namespace Innangard
{
    /// <summary>
    /// Brain of an Innangard resident.
    /// </summary>
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {

        internal enum GearClass
        {
            Fighter,
            Skirmisher,
            Civilian,
        }

        /// <summary>Why a search for timber to fell came up empty.</summary>
        internal enum ChopSearchBlock
        {
            None,
            Nothing,        // nothing standing here is timber at all
            OutsideArea,    // timber, but every bit is beyond the area being cleared
            TierTooLow,     // timber, but every bit of it asks for a tool above the one in hand
            MaterialFiltered, // timber, in order and within reach, but a build site's settings refuse every piece of it
            WoodNotWanted,  // timber, but the settlement's own settings keep that wood standing
            BuiltOn,        // timber, wanted and within reach, but a piece of construction is resting on each one
            AllBlacklisted, // timber, but every bit has just proven unreachable
        }

        /// <summary>
        /// Counters for a single timber search. Their names follow the ChopSearchBlock reasons,
        /// from all timber down to what is usable, so an empty search can be traced to the stage
        /// that let nothing through.
        /// </summary>
        private struct ChopSearchCount
        {
            internal int Timber;
            internal int Seen;
            internal int InArea;
            internal int TierOk;
            internal int AllowedOk;
            internal int WantedOk;
            internal int Usable;
            internal int BuiltOn;
            internal float Nearest;
        }

        /// <summary>
        /// How many strikes have been set aside, and when the last one was.
        /// </summary>
        private struct SetAsideStrikes
        {
            internal int Count;
            internal float Last;
        }
    }
}
