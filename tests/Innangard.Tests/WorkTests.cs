using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Innangard.Tests
{
    public class WorkTests
    {
        [Fact]
        public void ForbiddenAreaWinsOverThePermittedCircle()
        {
            var anchors = new List<WorkAnchor>
            {
                new WorkAnchor(new Vector3(0f, 100f, 0f), 50f),
                new WorkAnchor(new Vector3(20f, 100f, 0f), 5f, forbidden: true)
            };
            Assert.True(WorkArea.Contains(new Vector3(10f, 100f, 0f), anchors));
            Assert.False(WorkArea.Contains(new Vector3(22f, 100f, 0f), anchors));
            Assert.False(WorkArea.Contains(new Vector3(60f, 100f, 0f), anchors));
        }

        [Fact]
        public void MaterialFlagsFollowTheSettlersChoices()
        {
            // Plain wood comes from several trees: a birch-only lumberjack still takes it, fine wood
            // too, but not core wood.
            Assert.True(MaterialFilters.Allowed(SettlerFlags.Birch, MaterialFilters.ItemFlag("$item_wood")));
            Assert.True(MaterialFilters.Allowed(SettlerFlags.Birch, MaterialFilters.ItemFlag("$item_finewood")));
            Assert.False(MaterialFilters.Allowed(SettlerFlags.Birch, MaterialFilters.ItemFlag("$item_roundlog")));
            Assert.Equal(SettlerFlags.Copper, MaterialFilters.RockFlag(new GameObject("MineRock_Copper(Clone)")));
            Assert.Equal(SettlerFlags.Pine, MaterialFilters.TreeFlag(new GameObject("Pinetree_01_Stub")));
            // Any pickable that is no berry, mushroom, herb or seed is a sundry; an unknown beast is no prey.
            Assert.Equal(SettlerFlags.Sundries, MaterialFilters.ForageFlag(new GameObject("Pickable_Flint")));
            Assert.Equal(SettlerFlags.Berries, MaterialFilters.ForageFlag(new GameObject("RaspberryBush")));
            Assert.Equal(SettlerFlags.None, MaterialFilters.PreyFlag(new GameObject("Troll")));
        }

        [Fact]
        public void MealsAreCountedAtQuarterAndThreeQuarterDay()
        {
            Assert.Equal(2, AwayTown.MealsBetween(0, 1800, 1800));
            // From just after the evening meal to just after the next morning's: one meal.
            Assert.Equal(1, AwayTown.MealsBetween(1400, 2300, 1800));
            Assert.Equal(900, AwayTown.DaylightBetween(0, 1800, 1800));
        }

        [Fact]
        public void CropNamesLoseTheirPrefixAndSplitTheirWords()
        {
            Assert.Equal("Raspberry bush", CropCatalog.FriendlyName("RaspberryBush(Clone)"));
            Assert.Equal("Carrot seeds", CropCatalog.FriendlyName("Pickable_Carrot_Seeds"));
        }
    }
}
