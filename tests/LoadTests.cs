/*
 * Tests start-up: the loaded message, the world line with its counts, and the settings file
 * written with defaults. A second test writes a price list with a duplicate price and expects the
 * plug-in to stay inactive, leaving commands and conveyed cargo untouched.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using Xunit;

namespace PrireBex.Tests
{
    public class LoadTests : HostTest
    {
        [Fact]
        public void LoadsWritesSettingsAndStartsTheWorld()
        {
            // Output includes what the host printed while HostTest's constructor started it.
            Assert.Contains("SERVICES1753|loaded|host-only", Output);
            Assert.Contains("SERVICES1753|world|7|metal-ids=19|EpicLoot-ready=True|native-reservation-api=True", Run("world 7", "wait 0.6"));
            // The settings file is expected to exist after the first start, with the listed
            // defaults.
            string cfg = File.ReadAllText(Path.Combine(Root, "BepInEx", "config", "local.pritelio.conveyormystic1753.cfg"));
            foreach (string setting in new[] { "[Conveyors]", "Enabled = True", "ChestDistance = 4", "TransfersPerPass = 2", "[Mystic]" }) Assert.Contains(setting, cfg);
        }

        [Fact]
        public void InvalidPricesLeaveThePluginInactive()
        {
            // Two equal prices break validation, as RulesTests also checks.
            Offer[] offers = Rules.DefaultOffers(); offers[1].Coins = offers[0].Coins;
            File.WriteAllText(Prices, JsonConvert.SerializeObject(offers));
            // Restarts the host so it reads the new price file; Dispose deletes it.
            Start();
            Assert.Contains("SERVICES1753|NOT-ACTIVE|", Output);
            // No patched method may carry a prefix once the plug-in refuses to start.
            Assert.All(Harmony.GetAllPatchedMethods(), m => Assert.Empty(Harmony.GetPatchInfo(m).Prefixes));
            string run = Run("world 8", "player Ann 0 0 0", "build piece_chest_wood 1 0 0 Ann", "build ashwood_halfwall_1x2 3 0 0 Ann", "say Ann sortchest metal", "wait 1.1", "say Ann sortchest metal",
                "player Ann 20 0 0", "convey Copper 20 3 0.5 0", "wait 3");
            Assert.DoesNotContain("SERVICES1753|world", run);
            Assert.DoesNotContain("message to Ann", run);
            // The conveyed Copper is expected to remain a single object on the ground.
            Assert.Single(Objects("Copper"));
        }
    }
}
