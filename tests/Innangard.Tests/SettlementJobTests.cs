/*
 * Tests that start a fresh world through GameStart and drive the mod the way the game does. Pieces
 * are placed through the player's own PlacePiece, a settlement is founded with a Frithstone, and
 * settlers are recruited by clicking the panel's buttons. The frame loop is then stepped while
 * each settler's status is sampled. The helpers build on each other: Place is used by Found, Found
 * feeds Recruit, and Watch samples the settler Recruit returns. Everything printed during a test
 * is captured so that Clean can fail the test on error text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GameHost;
using Innangard.UI;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Innangard.Tests
{
    // Founding a settlement, its panel, and the residents' life and work, driven as the game drives them.
    [Collection("Engine loop")]
    public class SettlementJobTests : IDisposable
    {
        /// <summary>
        /// Looked up once for every test; Place calls it with the piece, a world position, a
        /// rotation and a final false, in that order.
        /// </summary>
        private static readonly MethodInfo PlacePiece = typeof(Player).GetMethod("PlacePiece", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Receives all console output from the constructor onward; Clean and some tests search it
        /// as plain text.
        /// </summary>
        private readonly StringWriter _output = new StringWriter();
        /// <summary>
        /// Read when the field is initialised, before the constructor redirects the console, so
        /// Dispose can hand the real console back.
        /// </summary>
        private readonly TextWriter _console = System.Console.Out;

        // The world at morning with the player standing at its centre; what it prints is kept.
        public SettlementJobTests()
        {
            // Redirected before Start so that messages printed during world startup are also
            // captured and checked.
            System.Console.SetOut(_output);
            // A new GUID in "N" format (32 hex digits, no hyphens) gives every test its own save
            // directory, so no world carries over between tests.
            GameStart.Start(Path.Combine(Path.GetTempPath(), "innangard-settlement-" + Guid.NewGuid().ToString("N")), "Test", "Tester");
            // Set after Start, once ZNet.instance exists, so every test begins at the same world
            // time.
            ZNet.instance.SetNetTime(1560.0);
        }

        public void Dispose()
        {
            // Stopped before the console is restored so that shutdown messages still go to the
            // captured output.
            GameStart.Stop();
            System.Console.SetOut(_console);
        }

        // No error and no failed tick was printed.
        private void Clean()
        {
            // Both checks are plain substring searches over everything printed. Any line
            // containing "[Error" or " failed" (with the leading space) fails the test, whatever
            // printed it.
            string printed = _output.ToString();
            Assert.DoesNotContain("[Error", printed);
            Assert.DoesNotContain(" failed", printed);
        }

        // Places a piece of the hammer's table as the player's build does; gives what it made.
        private static GameObject Place(string piece, Vector3 offset)
        {
            Player player = GameStart.Player;
            // The same PieceTable the player builds from, so only pieces registered on the hammer
            // can be placed.
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // A snapshot of every Piece in the scene taken before placing. The new piece is then
            // found by difference, and Single throws if placing made none or more than one.
            var before = new HashSet<Piece>(UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None));
            // Single throws if no piece in the table has that name, or more than one does. The
            // offset is relative to where the player stands now.
            PlacePiece.Invoke(player, new object[] { hammer.m_pieces.Single(p => p.name == piece).GetComponent<Piece>(), player.transform.position + offset, Quaternion.identity, false });
            return UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Single(p => !before.Contains(p)).gameObject;
        }

        // The player's stone 3 m ahead, a bed beside it and a chest of supplies.
        private static Frithstone Found()
        {
            // Bed 4 m right and chest 4 m left; both stand before the stone is placed at the end.
            Place("bed", Vector3.right * 4f);
            Inventory chest = Place("piece_chest_wood", Vector3.left * 4f).GetComponent<Container>().GetInventory();
            // The chest gets 20 resin and 20 carrot seeds, which the jobs and farm tests rely on.
            chest.AddItem("Resin", 20, 1, 0, 0L, "");
            chest.AddItem("CarrotSeeds", 20, 1, 0, 0L, "");
            Frithstone stone = Place("Innangard_Frithstone", Vector3.forward * 3f).GetComponent<Frithstone>();
            // Ten frames let the newly placed stone start up before it is returned.
            GameStart.Step(10);
            return stone;
        }

        // The shown buttons whose label starts with the text.
        private static IEnumerable<Button> Buttons(string text) =>
            GUIManager.CustomGUIFront.GetComponentsInChildren<Button>().Where(b => (b.GetComponentInChildren<Text>()?.text ?? "").StartsWith(text));

        /// <summary>
        /// Single throws on no match or on several, so the label prefix must be unique among the
        /// shown buttons.
        /// </summary>
        private static Button Labelled(string text) => Buttons(text).Single();

        // Opens the stone's panel and takes someone in through its Recruit button.
        private static SettlerController Recruit(Frithstone stone)
        {
            // Each call adds 100 coins, which is why the recruiting test expects 100 minus the
            // cost to remain.
            GameStart.Player.GetInventory().AddItem("Coins", 100, 1, 0, 0L, "");
            // Skips the interaction when the panel already shows this stone.
            if (InnangardGui.OpenFor != stone) GameStart.Player.Interact(stone.gameObject, false, false);
            // The localized label is cut at its first '(' and the rest is matched as a prefix;
            // text without '(' is used whole.
            Labelled(Localization.instance.Localize("$inn_tend_take_someone_in").Split('(')[0]).onClick.Invoke();
            GameStart.Step(5);
            // The new settler is recognised by its Home equalling the stone's position; Single
            // fails if none or two match.
            return UnityEngine.Object.FindObjectsByType<SettlerController>(FindObjectsSortMode.None).Single(s => s.Home == stone.transform.position);
        }

        // The statuses a settler shows over the given seconds, each change once.
        private static List<string> Watch(SettlerController settler, float seconds)
        {
            var seen = new List<string>();
            // One sample every 0.5 of the given seconds, each after 25 frames. For 10 seconds that
            // is 20 samples, or 500 frames. Only runs of the same status collapse, so A, B, A is
            // recorded three times.
            for (float t = 0f; t < seconds; t += 0.5f)
            {
                GameStart.Step(25);
                string status = settler.CurrentStatusText;
                if (seen.Count == 0 || seen[seen.Count - 1] != status) seen.Add(status);
            }
            return seen;
        }

        [Fact]
        public void EveryPieceOfTheModIsOnTheHammerAndStandsWherePlaced()
        {
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // Only pieces named with the Innangard_ prefix are checked; the rest of the hammer's
            // table is ignored.
            string[] ours = hammer.m_pieces.Select(p => p.name).Where(n => n.StartsWith("Innangard_")).ToArray();
            Assert.Contains("Innangard_Frithstone", ours);
            Assert.Contains("Innangard_FarmMarker", ours);
            // x is increased before each use, so pieces go at x = -12, -4, 4, and so on: 8 m apart
            // and 10 m ahead.
            float x = -20f;
            foreach (string name in ours)
            {
                GameObject placed = Place(name, new Vector3(x += 8f, 0f, 10f));
                Assert.True(placed.GetComponent<ZNetView>().IsValid(), name);
                // Placing through PlacePiece must record the player as the piece's creator.
                Assert.Equal(GameStart.Player.GetPlayerID(), placed.GetComponent<Piece>().GetCreator());
            }
            GameStart.Step(100);
            var standing = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Select(p => p.name).ToList();
            // Unity names instances after their prefab with "(Clone)" appended; each piece must
            // still exist after 100 frames.
            Assert.All(ours, name => Assert.Contains(name + "(Clone)", standing));
            Clean();
        }

        [Fact]
        public void TheFirstToUseAnUnownedStoneFoundsTheSettlementAndGetsItsPanel()
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("Innangard_Frithstone");
            // Instantiated directly rather than placed, so no player has built it; it must still
            // report no owner after 5 frames.
            var stone = UnityEngine.Object.Instantiate(prefab, new Vector3(0f, 40f, 3f), Quaternion.identity).GetComponent<Frithstone>();
            GameStart.Step(5);
            Assert.Equal(0L, stone.OwnerId);

            // The interaction goes through the FrithstoneProxy child, not the stone's own object.
            GameStart.Player.Interact(stone.GetComponentInChildren<FrithstoneProxy>().gameObject, false, false);
            Assert.Equal(GameStart.Player.GetPlayerID(), stone.OwnerId);
            Assert.Same(stone, InnangardGui.OpenFor);
            Assert.True(Labelled(Localization.instance.Localize("$inn_tend_tab_settlers")).gameObject.activeInHierarchy);
            Clean();
        }

        [Fact]
        public void EveryTabOfThePanelBuildsAndOpens()
        {
            Frithstone stone = Found();
            GameStart.Player.Interact(stone.gameObject, false, false);
            // The tab strip is found by name, and its buttons are fetched including inactive ones,
            // so hidden tabs are counted toward the six.
            Transform strip = GUIManager.CustomGUIFront.GetComponentsInChildren<Transform>().Single(t => t.name == "inn_panel_tabs");
            Button[] tabs = strip.GetComponentsInChildren<Button>(true);
            Assert.Equal(6, tabs.Length);
            for (int i = 0; i < tabs.Length; i++)
            {
                tabs[i].onClick.Invoke();
                GameStart.Step(15);
                // Tab i's body is named with that same index; it must have children once its tab
                // has been clicked and 15 frames have run.
                Transform body = GUIManager.CustomGUIFront.GetComponentsInChildren<Transform>().Single(t => t.name == "inn_panel_tab_" + i);
                Assert.True(body.childCount > 0, tabs[i].GetComponentInChildren<Text>(true).text);
            }
            // Checked apart from Clean so that an exception message from building a tab also fails
            // the test.
            Assert.DoesNotContain("threw", _output.ToString());
            Clean();
        }

        [Fact]
        public void RecruitingPaysAndBringsANamedBuilderWithATrait()
        {
            Frithstone stone = Found();
            int cost = stone.RecruitCost;
            Assert.True(cost > 0);
            SettlerController settler = Recruit(stone);

            Assert.Equal(100 - cost, GameStart.Player.GetInventory().CountItems("$item_coins"));
            Assert.Equal(SettlerRole.Builder, settler.Role);
            // Recruits must get their own name, not the generic resident label.
            Assert.NotEqual(Localization.instance.Localize("$inn_resident"), settler.DisplayName);
            Assert.Contains(settler.DisplayName + " has joined", _output.ToString());
            // The trait is read from the settler's ZDO with -1 as the default, so any value of 0
            // or more means one was stored.
            Assert.True(settler.GetComponent<ZNetView>().GetZDO().GetInt("inn_trait", -1) >= 0);
            Assert.Equal(GameStart.Player.GetPlayerID(), settler.OwnerId);
            Clean();
        }

        [Fact]
        public void AResidentEatsAtMealTimeAndSleepsInItsBedAtNight()
        {
            SettlerController settler = Recruit(Found());
            // The chest from Found is picked by its clone name and stocked with cooked meat for
            // the meal.
            UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => c.name == "piece_chest_wood(Clone)")
                .GetInventory().AddItem("CookedMeat", 20, 1, 0, 0L, "");
            string eating = Localization.instance.Localize("$inn_doing_eating");
            Assert.Contains(eating, Watch(settler, 10f));
            // Late in the night, then on past the meal the settler sat down to.
            ZNet.instance.SetNetTime(2400.0 + 0.9 * 1200.0);
            Assert.Contains(eating, Watch(settler, 10f));
            // Moves the clock forward by MealMinutes × 60 seconds from now, so the meal started
            // above is over.
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 60.0 * InnConfig.MealMinutes.Value);
            // Thirty seconds of watching means 60 samples of 25 frames each.
            List<string> night = Watch(settler, 30f);
            Assert.Contains(Localization.instance.Localize("$inn_doing_asleep"), night);
            Clean();
        }

        [Theory]
        [InlineData("Idle", "$inn_doing_nothing_asked")]
        [InlineData("Lumberjack", "$inn_doing_chopping")]
        [InlineData("Guard", "$inn_doing_guarding")]
        [InlineData("Caretaker", "$inn_doing_caretaker_fire")]
        [InlineData("Miner", "$inn_doing_mining")]
        [InlineData("Follower", "$inn_doing_alongside_awaiting_player")]
        [InlineData("Farmer", "$inn_doing_farmer_tilling")]
        [InlineData("Cook", "$inn_doing_cook_idle")]
        [InlineData("Forager", "$inn_doing_foraging")]
        [InlineData("Hunter", "$inn_doing_hunting_ranging")]
        [InlineData("Builder", "$inn_status_build_mend")]
        [InlineData("Fisherman", "$inn_status_fisher_no_rod")]
        [InlineData("Smith", "$inn_doing_smith_no_targets")]
        public void EachRoleRunsItsJob(string role, string status)
        {
            // Each row of the theory sets up the same world and settler, and only the requested
            // role differs.
            Frithstone stone = Found();
            // What the jobs can find on this bare ground: a beech, a boulder, a wood torch that burns down and a
            // damaged one, a field marker for seeds the player knows.
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Beech1"), new Vector3(12f, 40f, -12f), Quaternion.identity);
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Rock_4"), new Vector3(-12f, 40f, -12f), Quaternion.identity);
            Place("piece_groundtorch_wood", new Vector3(6f, 0f, 6f));
            // The second torch's health is set on its ZDO to 20, which makes it the damaged one.
            Place("piece_groundtorch_wood", new Vector3(-6f, 0f, -6f)).GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, 20f);
            Place("Innangard_FarmMarker", new Vector3(-8f, 0f, 8f));
            Place("piece_workbench", new Vector3(0f, 0f, -6f));
            GameStart.Player.GetInventory().AddItem("CarrotSeeds", 5, 1, 0, 0L, "");
            // Refreshed after the seeds are added so the player knows the seed the farm marker
            // needs.
            GameStart.Player.UpdateKnownRecipesList();
            SettlerController settler = Recruit(stone);
            // The tools go into the settler's own inventory after recruiting, so every role has
            // what its job uses.
            foreach (string tool in new[] { "AxeStone", "PickaxeAntler", "Cultivator", "Hammer", "Club" })
                settler.GetComponent<Humanoid>().GetInventory().AddItem(tool, 1, 1, 0, 0L, "");

            // Enum.Parse throws if the row's name is not a SettlerRole member.
            settler.RequestRole((SettlerRole)Enum.Parse(typeof(SettlerRole), role));
            List<string> seen = Watch(settler, 30f);

            // The role must actually have changed, not just the status text.
            Assert.Equal(role, settler.Role.ToString());
            Assert.Contains(Localization.instance.Localize(status), seen);
            Clean();
        }

        [Fact]
        public void AFarmersHarvestEndsInTheSettlementsChest()
        {
            Frithstone stone = Found();
            // Single works here because the chest from Found is the only container; another would
            // make it throw.
            Inventory chest = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single().GetInventory();
            // A field of the carrots the player knows, with one ripe in it.
            GameStart.Player.m_knownMaterial.Add("$item_carrotseeds");
            Vector3 field = Place("Innangard_FarmMarker", new Vector3(-8f, 0f, 8f)).transform.position;
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Pickable_Carrot"), field + Vector3.right * 1.5f, Quaternion.identity);
            SettlerController settler = Recruit(stone);
            settler.RequestRole(SettlerRole.Farmer);

            // Picked, gathered from the ground and carried home.
            for (int i = 0; i < 40 && chest.CountItems("$item_carrot") == 0; i++) GameStart.Step(50);
            // Exactly one carrot must arrive; more or fewer fails the test.
            Assert.Equal(1, chest.CountItems("$item_carrot"));
            Clean();
        }

        [Fact]
        public void AFarmerWhoseSeedIsTakenOnTheWayGoesBackToHarvesting()
        {
            Frithstone stone = Found();
            Inventory chest = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single().GetInventory();
            // A field of known carrots on ground already turned.
            GameStart.Player.m_knownMaterial.Add("$item_carrotseeds");
            Vector3 field = Place("Innangard_FarmMarker", new Vector3(-8f, 0f, 8f)).transform.position;
            Heightmap ground = Heightmap.FindHeightmap(field);
            ground.GetPaintMask(field);
            // Every cell of the ground's paint mask is set to green, which stands for ground
            // already turned.
            Array.Fill(ground.m_paintMask, Color.green);
            SettlerController settler = Recruit(stone);
            settler.GetComponent<Humanoid>().GetInventory().AddItem("Cultivator", 1, 1, 0, 0L, "");
            settler.RequestRole(SettlerRole.Farmer);
            string fetching = Localization.instance.Localize("$inn_doing_farmer_fetch_seed");
            // Stepping one frame at a time, up to 500, stops the loop at the first frame the
            // farmer reports fetching a seed.
            for (int i = 0; i < 500 && settler.CurrentStatusText != fetching; i++) GameStart.Step(1);
            Assert.Equal(fetching, settler.CurrentStatusText);

            // The player takes the seed while the farmer walks to it; later a carrot stands ripe in the field.
            chest.RemoveItem("$item_carrotseeds", chest.CountItems("$item_carrotseeds"));
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Pickable_Carrot"), field + Vector3.right * 1.5f, Quaternion.identity);
            // Up to 100 × 50 = 5000 frames for the farmer to give up on the seed, harvest and
            // carry the carrot home.
            for (int i = 0; i < 100 && chest.CountItems("$item_carrot") == 0; i++) GameStart.Step(50);
            Assert.Equal(1, chest.CountItems("$item_carrot"));
            Clean();
        }

        [Fact]
        public void HandingOutATradeOnTheWorkBoardGivesItToThePickedResident()
        {
            SettlerController settler = Recruit(Found());
            GameStart.Step(25);
            // The resident's row button, kept so it can be told apart from the same-named button
            // that appears later.
            Button holder = Labelled("<b>" + settler.PanelName + "</b>");
            // The guard card is found by its exact role label; the first button under the card's
            // parent opens it.
            Text guards = GUIManager.CustomGUIFront.GetComponentsInChildren<Text>().Single(t => t.text == SettlerController.RoleLabel(SettlerRole.Guard));
            guards.transform.parent.GetComponentInChildren<Button>().onClick.Invoke();
            GameStart.Step(25);
            // Who may take it is listed under the card; picking them hands it over.
            Buttons("<b>" + settler.PanelName + "</b>").Single(b => b != holder).onClick.Invoke();
            GameStart.Step(25);

            Assert.Equal(SettlerRole.Guard, settler.Role);
            Clean();
        }

        [Fact]
        public void AWorkBoardRowRaisesTheResidentsScreen()
        {
            SettlerController settler = Recruit(Found());
            GameStart.Step(25);
            Labelled("<b>" + settler.PanelName + "</b>").onClick.Invoke();
            GameStart.Step(5);

            // Single throws if no resident screen was raised, or more than one was.
            Transform screen = GUIManager.CustomGUIFront.GetComponentsInChildren<Transform>().Single(t => t.name.StartsWith("inn_panel_screen_"));
            Assert.Contains(screen.GetComponentsInChildren<Text>(), t => t.text.Contains(settler.PanelName));
            Clean();
        }

        [Fact]
        public void SavingAClearedRoundSaysNoSaveAndKeepsTheRound()
        {
            Frithstone stone = Found();
            SettlerController settler = Recruit(stone);
            settler.RequestRole(SettlerRole.Guard);
            PatrolPoint post = Place("Innangard_PatrolPoint", new Vector3(6f, 0f, 8f)).GetComponent<PatrolPoint>();
            // The route holds only the one post.
            settler.Watch.RequestSetGuardPatrolRoute(new List<ZDOID> { post.PersistentId });
            GameStart.Step(25);
            Labelled("<b>" + settler.PanelName + "</b>").onClick.Invoke();
            Labelled(Localization.instance.Localize("$inn_resident_page_work")).onClick.Invoke();
            Labelled(Localization.instance.Localize("$inn_round_editor_open_guard")).onClick.Invoke();
            GameStart.Step(5);

            // Cleared, the round has nothing to save: Save neither sends it nor says it was saved.
            Labelled(Localization.instance.Localize("$inn_round_clear")).onClick.Invoke();
            Labelled(Localization.instance.Localize("$inn_round_save")).onClick.Invoke();
            GameStart.Step(5);
            Assert.DoesNotContain(GUIManager.CustomGUIFront.GetComponentsInChildren<Text>(), t => t.text == Localization.instance.Localize("$inn_round_saved"));
            // The stored route still lists exactly that one post after Clear and Save.
            Assert.Equal(new[] { post.PersistentId }, settler.Watch.GuardPatrolRouteIds);
            Clean();
        }

        [Fact]
        public void ADismissedResidentLeavesTheSettlement()
        {
            SettlerController settler = Recruit(Found());
            // The id is kept before dismissal, since the settler object will not be usable
            // afterwards.
            ZDOID id = settler.PersistentId;
            GameStart.Step(25);
            Labelled("<b>" + settler.PanelName + "</b>").onClick.Invoke();
            Labelled(Localization.instance.Localize("$inn_resident_page_move")).onClick.Invoke();
            Button dismiss = Labelled(Localization.instance.Localize("$inn_tend_dismiss"));
            dismiss.onClick.Invoke();
            // The panel asks first; the same word answers yes.
            Buttons(Localization.instance.Localize("$inn_tend_dismiss")).Single(b => b != dismiss).onClick.Invoke();
            GameStart.Step(5);

            // Unity's overloaded == reports a destroyed object as null, which Assert.Null on the
            // reference would not see.
            Assert.True(settler == null);
            // The settler's ZDO must also be gone, not just its scene object.
            Assert.Null(ZDOMan.instance.GetZDO(id));
            Clean();
        }
    }
}
