/*
 * Tests conveyor sorting: labelled chests receive conveyed metal or coal, and other cargo, busy or
 * full chests, nearby players and wards stop it. Build places a chest and a belt 2 m beside it,
 * Label sends sortchest twice and walks the player 50 m off so his presence does not block
 * sorting, and Chest finds a chest by its x coordinate in the show output.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace PrireBex.Tests
{
    public class SortingTests : HostTest
    {
        /// <summary>Ann builds a chest at x and a belt 2 m beside it.</summary>
        private void Build(int x) => Run("player Ann " + (x - 1) + " 0 0", "build piece_chest_wood " + x + " 0 0 Ann", "build ashwood_halfwall_1x2 " + (x + 2) + " 0 0 Ann");
        /// <summary>Ann labels the chest at x, then walks off.</summary>
        private string Label(string label, int x = 0) => Run("player Ann " + (x - 1) + " 0 0", "wait 1.1", "say Ann sortchest " + label, "wait 1.1", "say Ann sortchest " + label, "player Ann " + x + " 0 50");
        /// <summary>
        /// Show lines print positions with two decimals, so "(0.00," picks the chest at x 0.
        /// </summary>
        private string Chest(int x = 0) => Objects("piece_chest_wood").Single(l => l.Contains("|(" + x + ".00,"));

        [Fact]
        public void ConveyedMetalAndCoalGoWholeIntoTheirChests()
        {
            Run("world 11", "wait 0.6");
            Build(0); Label("metal"); Build(20); Label("coal", 20);
            // Cargo is placed on each belt, 2 m from its chest.
            Run("convey Copper 20 2 0.5 0", "convey Coal 30 22 0.5 0", "wait 3.5");
            Assert.Contains("items=Copper x20|", Chest());
            Assert.Contains("items=Coal x30|", Chest(20));
            Assert.Empty(Objects("Copper")); Assert.Empty(Objects("Coal"));
            // The journal folder is created but every transfer leaves it empty.
            Assert.True(Directory.Exists(Journals("11")));
            Assert.Empty(Directory.GetFiles(Journals("11")));
        }

        [Fact]
        public void SortchestLabelsOnlyOneOwnChest()
        {
            // The first player stands beside his own chest, the second beside a chest he did not
            // build, the third between two of his own chests, and the fourth asks for an unknown
            // label.
            Run("world 12", "wait 0.6", "player Ann 0 0 0", "build piece_chest_wood 1 0 0 Ann", "player Bob 1 0 1", "player Cid 10 0 0", "build piece_chest_wood 11 0 0 Cid", "build piece_chest_wood 9 0 0 Cid", "player Dan 30 0 0");
            string first = Run("say Ann sortchest metal", "say Bob sortchest metal", "say Cid sortchest coal", "say Dan sortchest gold");
            // The first request is expected to ask for a repeat, so Label sends the command twice.
            Assert.Contains("message to Ann|Mystic: Close the chest, wait one second, then repeat the command.", first);
            Assert.Contains("message to Bob|Mystic: Stand beside one chest you built;", first);
            Assert.Contains("message to Cid|Mystic: Stand beside one chest you built;", first);
            Assert.Contains("message to Dan|Mystic: Use /say sortchest metal or /say sortchest coal.", first);
            Assert.Contains("message to Ann|Mystic: Chest assigned to metal.", Run("wait 1.1", "say Ann sortchest metal"));
            // Replace puts the two fields in one order, so the check passes whichever order the
            // show line uses.
            Assert.Contains("|overrideHoverName=metal|pritelio•sort1753•name=metal", Chest(1).Replace("|pritelio•sort1753•name=metal|overrideHoverName=metal", "|overrideHoverName=metal|pritelio•sort1753•name=metal"));
        }

        [Fact]
        public void SmelterOutputsFoundAtWorldStartAreSorted()
        {
            // Registering a NickelOre smelter before the world starts raises the metal id count
            // from the default 19 to 20.
            Assert.Contains("metal-ids=20|", Run("smelter NickelOre NickelIngot", "world 13", "wait 0.6"));
            Build(0); Label("metal");
            Run("convey NickelIngot 10 2 0.5 0", "wait 3.5");
            Assert.Contains("items=NickelIngot x10|", Chest());
        }

        [Fact]
        public void SettingsTakeEffectAtTheNextStart()
        {
            string cfg = Path.Combine(Root, "BepInEx", "config", "local.pritelio.conveyormystic1753.cfg");
            // Replaces only the Enabled line followed by the distance comment, then restarts so
            // the change applies.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Enabled = True\n\n## Maximum distance", "Enabled = False\n\n## Maximum distance"));
            Start();
            Run("world 16", "wait 0.6");
            Build(0); Label("metal");
            Run("convey Copper 20 2 0.5 0", "wait 3.5");
            Assert.Contains("items=|", Chest());
        }

        [Fact]
        public void CargoThatIsNotRecentMetalNearTheChestIsLeft()
        {
            Run("world 14", "wait 0.6");
            // The copper waits 16 s before the label exists, longer than the 15 s window of
            // Rules.Recent.
            Build(0); Run("convey Copper 5 2 0.5 0", "wait 16");
            Label("metal");
            // Adds ore, tin dropped by hand, tin on a belt 5 m off, and tin on a belt raised 3 m.
            Run("convey CopperOre 10 2 0.5 -2", "drop Tin 10 -2 0.5 -3 Ann", "build ashwood_halfwall_1x2 5 0 -2.5 Ann", "convey Tin 7 4.5 0.5 -2.5", "build ashwood_halfwall_1x2 0 3 1.5 Ann", "convey Tin 6 0 3.6 1.5", "wait 3.5");
            Assert.Contains("items=|", Chest());
            // Five objects: one Copper, one CopperOre and three Tin stacks, all expected to stay
            // where they lie.
            Assert.Equal(5, Objects("Copper").Length + Objects("CopperOre").Length + Objects("Tin").Length);
        }

        [Fact]
        public void BusyFullOrWardedChestsAndNearbyPlayersStopSorting()
        {
            Run("world 15", "wait 0.6");
            Build(0); Label("metal");
            // A second player 5 m from the chest is expected to block sorting.
            Run("player Bob 0 0 5", "convey Copper 10 2 0.5 0", "wait 2.5");
            Assert.Contains("items=|", Chest());
            // The chest is left open while its builder walks away, so it counts as busy.
            Run("player Bob 0 0 40", "player Ann 1 0 0", "open Ann", "player Ann 0 0 50", "wait 2.5");
            Assert.Contains("items=|", Chest());
            Run("player Ann 1 0 0", "close Ann", "player Ann 0 0 50", "wait 3.5");
            Assert.Contains("items=Copper x10|", Chest());

            Run("player Ann 0 0 30");
            // Nine 999-coin stacks are picked up and then stacked into the chest, so the 45 Copper
            // that follows stays on the ground.
            for (int i = 0; i < 9; i++) Run("drop Coins 999 0 0 30 Ann", "pickup Ann");
            Run("player Ann 1 0 0", "stack Ann", "player Ann 0 0 50", "convey Copper 45 2 0.5 0", "wait 3.5");
            Assert.Contains("items=Copper x10,Coins x999", Chest()); Assert.Contains("stack=45", Objects("Copper").Single());

            Build(100); Label("metal", 100);
            // A guard stone built by another player 20 m away is expected to stop sorting into the
            // chest at x 100.
            Run("build guard_stone 100 0 20 Bob", "convey Copper 10 102 0.5 0", "wait 3.5");
            Assert.Contains("items=|", Chest(100));
        }
    }
}
