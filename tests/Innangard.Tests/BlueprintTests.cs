/*
 * Checks blueprint reading, the delete guard and site placement, using files and objects the tests
 * make themselves. Write puts each file in a fresh random folder under the temp path, so the two
 * format tests never read each other's files. The delete test works in the real home folder and a
 * sibling folder beside it, and removes only its own files afterwards. The placement test sets up
 * a bare scene by hand: it registers a stake prefab under its name's hash and hands
 * BuildSite.Place a blueprint whose pieces have no prefab, so nothing but the stake can be placed.
 */
using System.IO;
using Innangard.Blueprints;
using UnityEngine;
using Xunit;

namespace Innangard.Tests
{
    public class BlueprintTests
    {
        /// <summary>
        /// Each call makes its own folder, so several tests can use the same file name without
        /// clashing.
        /// </summary>
        private static string Write(string name, params string[] lines)
        {
            string dir = Path.Combine(Path.GetTempPath(), "inn-bp-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void BlueprintFileReadsHeadersSectionsAndPieces()
        {
            // Fields are separated by semicolons: name, category, position x y z, rotation x y z
            // w, extra info, then scale x y z. The first piece reads '1,5' as 1.5, has an all-zero
            // rotation and an empty info field, and ends with scale 2 2 2. The second piece stops
            // after its rotation and so keeps unit scale. 'broken;line' is too short and lands in
            // Malformed. The one snap-point line and the two terrain lines are counted but are not
            // read as pieces.
            string path = Write("hall.blueprint",
                "#Name:Long hall", "#Creator:Ulf",
                "#SnapPoints", "1;2;3",
                "#Terrain", "a", "b",
                "#Pieces",
                "wood_floor;Building;1,5;0;2;0;0;0;0;;2;2;2",
                "wood_wall;Building;0;1;0;0;0.7071068;0;0.7071068",
                "broken;line");

            Blueprint bp = Blueprint.FromFile(path);

            Assert.Equal("Long hall", bp.Name);
            Assert.Equal("Ulf", bp.Creator);
            Assert.Equal(1, bp.SnapPointCount);
            Assert.Equal(2, bp.TerrainCount);
            Assert.Single(bp.Malformed);
            Assert.Equal(2, bp.Pieces.Count);
            // Comma decimals, a zero quaternion read as no turn, and the scale after the extra info.
            Assert.Equal(new Vector3(1.5f, 0f, 2f), bp.Pieces[0].Position);
            Assert.Equal(Quaternion.identity, bp.Pieces[0].Rotation);
            Assert.Equal(new Vector3(2f, 2f, 2f), bp.Pieces[0].Scale);
            Assert.Equal(Vector3.one, bp.Pieces[1].Scale);
            // The quaternion (0, 0.7071068, 0, 0.7071068) holds the sine and cosine of 45 degrees
            // on y, which is a 90-degree yaw; it is checked to two decimals.
            Assert.Equal(90f, bp.Pieces[1].Rotation.eulerAngles.y, 2);
        }

        [Fact]
        public void VBuildPutsRotationBeforePositionAndTakesTheFileName()
        {
            // A vbuild line is split on spaces into the name, the quaternion x y z w and then the
            // position, so 1 2 3 becomes Position. The name comes from the file name without its
            // extension, and 'too short' counts as malformed.
            string path = Write("hut.vbuild", "wood_wall 0 0.7071068 0 0.7071068 1 2 3", "too short");

            Blueprint bp = Blueprint.FromFile(path);

            Assert.Equal("hut", bp.Name);
            Assert.Single(bp.Malformed);
            Assert.Equal(new Vector3(1f, 2f, 3f), bp.Pieces[0].Position);
            Assert.Equal(90f, bp.Pieces[0].Rotation.eulerAngles.y, 2);
        }

        [Fact]
        public void OnlyExistingFilesUnderTheHomeFolderAreDeletable()
        {
            string home = BlueprintLibrary.HomeDirectory;
            // The sibling folder's path begins with the whole home path, so this checks that being
            // under home is judged by folder and not by a text prefix.
            string sibling = home.TrimEnd(Path.DirectorySeparatorChar) + "2";
            Directory.CreateDirectory(home);
            Directory.CreateDirectory(sibling);
            string mine = Path.Combine(home, "inn-test-mine.blueprint");
            string other = Path.Combine(sibling, "inn-test-other.blueprint");
            File.WriteAllText(mine, "");
            File.WriteAllText(other, "");
            try
            {
                Assert.True(BlueprintLibrary.IsDeletable(mine));
                Assert.False(BlueprintLibrary.IsDeletable(other));
                // A path that climbs out of home with '..' must be refused even though its text
                // starts with the home path.
                Assert.False(BlueprintLibrary.IsDeletable(Path.Combine(home, "..", "blueprints2", "inn-test-other.blueprint")));
                // A file that does not exist under home is refused too.
                Assert.False(BlueprintLibrary.IsDeletable(Path.Combine(home, "absent.blueprint")));
            }
            finally
            {
                // Only the two files are removed; both folders stay.
                File.Delete(mine);
                File.Delete(other);
            }
        }
        [Fact]
        public void PlaceSnapsTheTurnAndStandsTheStakeBehindThePlan()
        {
            // No ground from an earlier test's world: the stake stands level with the plan.
            ZoneSystem.instance = null;
            new ZDOMan(1L);
            var scene = new GameObject("scene").AddComponent<ZNetScene>();
            // A prefab lives under an inactive holder, so it wakes only in its copies.
            var holder = new GameObject("prefabs");
            holder.SetActive(false);
            var stakePrefab = new GameObject("Innangard_SiteStake");
            stakePrefab.transform.SetParent(holder.transform);
            stakePrefab.AddComponent<ZNetView>();
            stakePrefab.AddComponent<SiteStake>();
            // The stake prefab is registered under the stable hash of its name, so a lookup by
            // that name finds it; none of the plan's piece names is ever registered.
            ZNetScene.instance.m_namedPrefabs["Innangard_SiteStake".GetStableHashCode()] = stakePrefab;

            var bp = new Blueprint { Name = "hut" };
            // There are three pieces but only two distinct unknown names: all three should count
            // as Missing, while each name is listed once, giving MissingPrefabs a count of 2.
            foreach (var (name, at) in new[] { ("no_such_wall", new Vector3(0f, 0f, 2f)), ("no_such_wall", new Vector3(4f, 1f, 6f)), ("no_such_roof", new Vector3(2f, 3f, 4f)) })
                bp.Pieces.Add(new BlueprintPiece { Name = name, Position = at, Rotation = Quaternion.identity, Scale = Vector3.one });
            var origin = new Vector3(100f, 5f, 50f);

            BuildSite.Result result = BuildSite.Place(new BlueprintLibrary.Reading { Blueprint = bp }, origin, Quaternion.Euler(10f, 100f, 0f));

            // 100 degrees of yaw snaps to 90 and the tilt is dropped.
            Quaternion snapped = result.Stake.GetComponent<ZNetView>().GetZDO().GetQuaternion("inn_site_rot", Quaternion.identity);
            // The stored turn is compared by angle with a small tolerance, because it need not
            // equal Euler(0, 90, 0) bit for bit.
            Assert.True(Quaternion.Angle(snapped, Quaternion.Euler(0f, 90f, 0f)) < 0.01f);
            // No doors: the stake stands 2.5 behind the plan's back edge, level with its lowest piece.
            Vector3 expected = origin + Quaternion.Euler(0f, 90f, 0f) * new Vector3(2f, 0f, -2.5f);
            // Worked through: the 90-degree turn maps (2, 0, -2.5) to (-2.5, 0, -2), so the stake
            // is expected at (97.5, 5, 48). The 2 is the middle of the pieces' x span of 0 to 4,
            // and the height 0 is the lowest piece's y.
            Assert.True(Vector3.Distance(expected, result.Stake.transform.position) < 0.01f);
            Assert.Equal(3, result.Missing);
            Assert.Equal(2, result.MissingPrefabs.Count);
            Assert.Equal(0, result.Placed);
            // The scene would go on making objects for later tests' records.
            Object.DestroyImmediate(scene.gameObject);
            Object.DestroyImmediate(result.Stake.gameObject);
        }
    }
}
