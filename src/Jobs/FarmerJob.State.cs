using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard.Jobs
{
    // What carries from one Tick to the next, and the timings.
    internal sealed partial class FarmerJob : ISettlerJob
    {
        /// <summary>
        /// Short pauses after a harvest or sowing let the world catch up before the next search.
        /// </summary>
        const float PauseAfterHarvest = 0.25f;
        const float PauseAfterPlanting = 0.75f;
        const float PauseAfterUnreachableStore = 5f;
        /// <summary>
        /// An unreachable chest is tried again only after this many seconds.
        /// </summary>
        const float StorageRetryAfter = 15f;

        // How long the farmer stands at the station before the broken gear is
        // mended, and how long a mending that found no way there waits.
        const float RepairDwell = 2.5f;
        const float RepairRetryAfter = 3f;

        // How long one read of the settlement's holdings is trusted for.
        const float StockAnswerGoodFor = 5f;

        readonly Dictionary<string, float> _stockAnsweredAt = [];
        readonly Dictionary<string, bool> _stockAnswer = [];

        private FarmMarker _plantField;
        CropKind _planting;
        Vector3? _plantSpot;
        Pickable _ripe;
        FarmMarker _ripeField;
        ItemDrop _loose;
        SettlerController _who;
        float _searchAt, _plantSearchAt;
        /// <summary>
        /// How long a planting search that found nothing is left before the next.
        /// </summary>
        const float PlantSearchAfterNothing = 12f;
        float _nothingToPickSince;
        bool _haulingHome, _returningSeed;
        const float NothingToPickBeforeHauling = 4f;
        string _restingBecause;
        private float _repairDoneAt;
        float _repairPausedUntil;
        float _storagePausedUntil;
        Fields _surveyed;
        float _surveyedUntil;
        string _stockNote;
        float _nextNothingReport;
        float _nextStrandedReport;
        /// <summary>
        /// Passed to UpdateHealth on a fresh seedling, so an unhealthy spot shows at once.
        /// </summary>
        const double SeedlingSettlingDays = 10d;
        const float BouncedOverTheEdge = 4f;
        float _nextPassedOverReport;
        float _nextStateReport;
        FarmMarker _tillField;
        Vector3? _tillSpot;
        static GameObject _cultivatePiece;
        /// <summary>
        /// Also used as the interval for repeated diagnostics and as the lifetime of a garden-bed
        /// claim.
        /// </summary>
        const float BadPlantSpotFor = 60f;
        const float UnreachableFor = 30f;

        // Ground this farmer could not plant at, forgotten after a minute.
        readonly Dictionary<string, float> _badPlantSpots = new(System.StringComparer.Ordinal);
        readonly Dictionary<int, float> _unreachableUntil = new();
    }
}
