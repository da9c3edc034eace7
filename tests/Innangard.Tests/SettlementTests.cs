/*
 * Checks settlement logic without a running world: how the footprint grows from built pieces
 * beyond the work radius, how a saved list of door ids is encoded and cleaned, and who may rename
 * a clan and how the name is cleaned. Pieces are bare GameObjects given a creator, so they count
 * as built without any placement.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Innangard.Tests
{
    public class SettlementTests
    {
        /// <summary>
        /// Every test piece gets creator 7.
        /// </summary>
        private static Piece Build(Vector3 at)
        {
            var piece = new GameObject("wall").AddComponent<Piece>();
            piece.transform.position = at;
            piece.SetCreator(7L, Splatform.PlatformUserID.None);
            return piece;
        }

        [Fact]
        public void FootprintTakesInEnclosedGroundAndOnlyJoinedPiecesPastTheWorkRadius()
        {
            // The footprint follows walls, with a 2 m margin and a 30 m work radius.
            InnConfig.FollowWalls = new ConfigEntry<bool>(true);
            InnConfig.FootprintMargin = new ConfigEntry<float>(2f);
            InnConfig.WorkRadius = new ConfigEntry<float>(30f);
            // Home lies far from the origin so nothing else in the scene is near it.
            var home = new Vector3(5000f, 0f, 5000f);
            var made = new List<Piece>();
            // Nothing built: no answer, so the callers keep to the work radius circle.
            Assert.False(SettlementFootprint.TryContains(-home, -home, out _));

            // A square wall 40 m across around the stone, a lone hut 60 m out, and a fence running
            // from the wall to 50 m out.
            for (float s = -20f; s <= 20f; s += 2f)
            {
                // s runs from -20 to 20 in 2 m steps, giving 21 pieces per side with the corners
                // placed twice.
                made.Add(Build(home + new Vector3(s, 0f, -20f)));
                made.Add(Build(home + new Vector3(s, 0f, 20f)));
                made.Add(Build(home + new Vector3(-20f, 0f, s)));
                made.Add(Build(home + new Vector3(20f, 0f, s)));
            }
            made.Add(Build(home + new Vector3(-60f, 0f, 0f)));
            // Fence pieces run from x = 22 to 50 every 2 m, starting 2 m outside the east wall so
            // they join it.
            for (float x = 22f; x <= 50f; x += 2f) made.Add(Build(home + new Vector3(x, 0f, 0f)));
            // Called before the footprint queries so the piece cache holds the pieces just built.
            SceneObjectCache.Get<Piece>(0f);

            // (10, 10) lies inside the wall square, and courtyard reports enclosed ground.
            Assert.True(SettlementFootprint.TryContains(home, home + new Vector3(10f, 0f, 10f), out bool courtyard));
            Assert.True(courtyard);
            // 50 m east is past the 30 m radius but on the joined fence, so it counts; the lone
            // hut 60 m west is not joined, and 30 m north is outside the wall and past the radius.
            Assert.True(SettlementFootprint.ContainsPoint(home, home + new Vector3(50f, 0f, 0f)));
            Assert.False(SettlementFootprint.ContainsPoint(home, home + new Vector3(-60f, 0f, 0f)));
            Assert.False(SettlementFootprint.ContainsPoint(home, home + new Vector3(0f, 0f, 30f)));
            foreach (Piece piece in made) Object.DestroyImmediate(piece.gameObject);
        }

        [Fact]
        public void SavedDoorListDropsNoneAndRepeats()
        {
            var a = new ZDOID(1L, 1u);
            var b = new ZDOID(1L, 2u);
            // ZDOID.None and the second a are dropped, and the rest keep the order they first
            // appeared in.
            string encoded = SettlementRoutes.EncodeIds(new[] { a, ZDOID.None, b, a });
            Assert.Equal(new[] { a, b }, SettlementRoutes.DecodeIds(encoded));
            Assert.Empty(SettlementRoutes.DecodeIds("not a package"));
            // 80 ids go in and only 64 come back, so the decoded list is capped at 64.
            Assert.Equal(64, SettlementRoutes.DecodeIds(SettlementRoutes.EncodeIds(
                Enumerable.Range(1, 80).Select(i => new ZDOID(2L, (uint)i)))).Count);
        }

        [Fact]
        public void OnlyTheFounderRenamesTheClan()
        {
            // m_owner is set to this session so the ZDO can be written here.
            var zdo = new ZDO(new ZDOID(3L, 1u), Vector3.zero) { m_owner = ZDOMan.GetSessionID() };
            // Player 5 founds the clan; player 6 is refused the rename.
            Assert.True(ClanRoster.Create(zdo, 5L, "Old"));
            Assert.False(ClanRoster.Rename(zdo, 6L, "Mine"));
            // ' <> ' cleans to nothing and is refused; angle brackets are stripped and the ends
            // trimmed, so ' <b>Wolves</b> ' becomes 'bWolves/b'.
            Assert.False(ClanRoster.Rename(zdo, 5L, " <> "));
            Assert.True(ClanRoster.Rename(zdo, 5L, " <b>Wolves</b> "));
            Assert.Equal("bWolves/b", ClanRoster.NameOf(zdo));
        }
    }
}
