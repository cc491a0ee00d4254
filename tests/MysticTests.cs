/*
 * Tests the Mystic's summon, price list, purchase, read-only check and help pages through chat
 * commands. Most requests are sent twice with a wait of 1.1 s between them, because the first
 * answer asks the player to wait and the host answers a player at most once per second. Several
 * tests restart the host with a new price file or read the JSON report it writes.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrireBex.Tests
{
    public class MysticTests : HostTest
    {
        [Fact]
        public void FourOwnPilesSummonThePaidMystic()
        {
            Run("world 21", "wait 0.6", "player Ann 0 0 -1", "build piece_enchantingtable 0 0 0 Ann");
            // Five piles are built, so one is expected to remain after the summon takes four.
            for (int i = 0; i < 5; i++) Run("build treasure_pile " + (-1 - i) + " 0 2 Ann");
            Assert.Contains("message to Ann|Mystic: Checking the four piles; wait a moment.", Run("say Ann mystic"));
            Assert.Contains("message to Ann|Mystic: Mystic summoned. Four coin piles consumed. Use /say magicprices.", Run("wait 1.1"));
            // The Mystic is expected at x 3, y 0.2 beside the table at the origin, named, marked
            // paid and tamed.
            Assert.Matches(@"\|\(3\.00, 0\.20, 0\.00\)\|.*name=Mystic Dvergr\|.*actor=1\|pritelio•mystic1753•paid=1\|tamed=1", Objects("DvergerMageSupport").Single());
            Assert.Single(Objects("treasure_pile"));
        }

        [Fact]
        public void SummonRefusalsTakeNoPile()
        {
            // No table lies near x 200, so the first request is refused outright.
            Run("world 22", "wait 0.6", "player Ann 200 0 0");
            Assert.Contains("Mystic: No accessible Epic Loot Enchanting Table nearby.", Run("say Ann mystic"));
            (int y, string blocker, string answer)[] cases = {
                (0, "build piece_chest_wood 3.8 1 0 Ann", "Clear space beside the enchanting table; no payment taken."),
                (5, "", "Clear a safe place beside the enchanting table."),
                (0, "store enigma•coinPay•{0}•until 9999999999", "Build four coin piles of your own within 8 m of the table.") };
            for (int i = 0; i < cases.Length; i++)
            {
                // Each case gets its own table 40 m further along x; case 1 puts the table and
                // piles at y 5, above the ground.
                int x = 40 * i, y = cases[i].y;
                Run("player Ann " + x + " " + y + " -1", "build piece_enchantingtable " + x + " " + y + " 0 Ann");
                for (int p = 0; p < 4; p++) Run("build treasure_pile " + (x - 1 - p) + " " + y + " 2 Ann");
                // string.Format inserts the last pile's id into a case-2 blocker and leaves the
                // others unchanged; the stored key marks that pile so only three free piles
                // remain.
                Run(string.Format(cases[i].blocker, Objects("treasure_pile").Last().Split('|')[2].Substring(3)), "wait 1.1", "say Ann mystic");
                // The expected answer is read from the second round of waiting and asking.
                Assert.Contains("Mystic: " + cases[i].answer, Run("wait 1.1", "say Ann mystic"));
            }
            Summon(200);
            // Four more piles by the existing Mystic at x 200.
            Run("build treasure_pile 201 0 2 Ann", "build treasure_pile 202 0 2 Ann", "build treasure_pile 203 0 2 Ann", "build treasure_pile 204 0 2 Ann", "wait 1.1", "say Ann mystic");
            Assert.Contains("Mystic: A Mystic is already near this table.", Run("wait 1.1", "say Ann mystic"));
            // 16 = 12 piles left from the three refused cases + 4 just built; the four Summon(200)
            // built were consumed.
            Assert.Equal(16, Objects("treasure_pile").Length);
        }

        [Fact]
        public void MagicpricesListsTheRanksOrTheFilesPrices()
        {
            Run("world 23", "wait 0.6", "player Ann 0 0 0");
            string prices = Run("say Ann magicprices");
            Assert.Contains("chat to Ann|Mystic Dvergr: Mystic runestones — gold coins per stone", prices);
            Assert.Contains("Epic: 400 ordinary | 550 etched", prices);
            // Each of the six ranks must start a line of the answer.
            Assert.Equal(6, Rules.Ranks.Count(r => prices.Contains("\n" + r + ": ")));
            // Only the Epic ordinary price changes, so the etched price stays 550 after the
            // restart.
            Offer[] offers = Rules.DefaultOffers(); offers.Single(o => o.Item == "RunestoneEpic").Coins = 444;
            File.WriteAllText(Prices, JsonConvert.SerializeObject(offers));
            Start();
            Assert.Contains("Epic: 444 ordinary | 550 etched", Run("world 23", "wait 0.6", "player Ann 0 0 0", "say Ann magicprices"));
        }

        [Fact]
        public void MagicbuyReservesThenSellsForExactCoins()
        {
            Run("world 24", "wait 0.6"); Summon();
            Run("player Ann 1 0 -1", "drop Coins 400 2 0 -1 Ann");
            // The first magicbuy only reserves; the second, a second later, completes the
            // purchase.
            Assert.Contains("Mystic: Checking coins. Wait one second and use /say magicbuy again. Coins are reserved, not spent.", Run("say Ann magicbuy"));
            string bought = Run("wait 1.1", "say Ann magicbuy");
            Assert.Contains("SERVICES1753|committed|purchase|", bought);
            Assert.Contains("message to Ann|Mystic: Purchased one Epic runestone for 400 coins. Pick it up nearby.", bought);
            // The stone is expected 1.2 m above the player at (1, 0, -1).
            Assert.Contains("|(1.00, 1.20, -1.00)|", Objects("RunestoneEpic").Single());
            Assert.Empty(Objects("Coins"));
            // A committed purchase leaves no journal file behind.
            Assert.Empty(Directory.GetFiles(Journals("24")));
        }

        [Fact]
        public void MagicbuyRefusalsSpendNothing()
        {
            Run("world 25", "wait 0.6", "player Ann 0 0 -1", "player Bob 2 0 1");
            // Asked before any summon, so no Mystic exists yet.
            Assert.Contains("Mystic: No active paid Mystic within 6 m.", Run("say Ann magicbuy"));
            Summon(); Run("player Ann 1 0 -1");
            Assert.Contains("Mystic: No dropped coin stack within 4 m of BOTH you and the Mystic.", Run("say Ann magicbuy"));
            // 401 matches no listed price; offers have distinct prices, so an amount names one
            // offer.
            Assert.Contains("Mystic: Nearby coin amounts read as 401. Use one exact listed price;", Run("drop Coins 401 2 0 -1 Ann", "wait 1.1", "say Ann magicbuy"));
            // The pickup removes the 401 stack; the second player then drops 400 beside himself.
            Run("pickup Ann", "drop Coins 400 2 0 1 Bob");
            Assert.Contains("Mystic: The coin stack is controlled by another player.", Run("wait 1.1", "say Ann magicbuy"));
            Run("say Bob magicbuy");
            // Once the second player has reserved the stack, the first buyer sees it as reserved
            // by another buyer.
            Assert.Contains("Mystic: Matching coins are reserved or blocked: reserved-by-another-buyer.", Run("wait 1.1", "say Ann magicbuy"));
            Assert.Contains("|stack=400|", Objects("Coins").Single());
            Assert.Empty(Objects("RunestoneEpic"));
        }

        [Fact]
        public void MagiccheckReportsWithoutChangingTheWorld()
        {
            Run("world 26", "wait 0.6"); Summon();
            Run("player Ann 1 0 -1", "player Bob 2 0 1", "drop Coins 400 2 0 -1 Ann", "say Ann magicbuy", "wait 1.1");
            string before = Run("show");
            // 2.2 m: the player stands at (1, 0, -1) and the Mystic at (3, 0.2, 0), so sqrt(4 +
            // 0.04 + 1) ≈ 2.24.
            Assert.Contains("Mystic: Read-only check: Mystic 2.2 m; nearby coin stacks 1; amounts 400. No coins consumed.", Run("say Ann magiccheck"));
            // Comparing the full show output before and after proves the check changed no object.
            Assert.Equal(before, Run("show"));
            string file = Path.Combine(Root, "BepInEx", "BetaReports", "ConveyorMystic1753", "26", "MAGIC_PAYMENT_CHECK.json");
            JObject report = JObject.Parse(File.ReadAllText(file));
            Assert.Equal(Id("DvergerMageSupport"), (string)report["mystic"]);
            Assert.Equal(1, (int)report["mysticPaid"]); Assert.True((bool)report["readOnly"]);
            Assert.Equal("your-reservation", (string)report["coins"][0]["reason"]);
            // The report file is rewritten per check, so the second player's check records the
            // reservation as another buyer's.
            Run("say Bob magiccheck");
            Assert.Equal("reserved-by-another-buyer", (string)JObject.Parse(File.ReadAllText(file))["coins"][0]["reason"]);
        }

        [Fact]
        public void HelpPagesAnswerOncePerSecondToNormalChat()
        {
            Run("world 27", "wait 0.6", "player Ann 0 0 0");
            // "hello" is not a help command, so the help answer in the same second is still
            // expected.
            Assert.Contains("chat to Ann|PRITELIO Help: PRITELIO additions:", Run("say Ann hello", "say Ann help"));
            // A second help request within the same second gets no answer.
            Assert.DoesNotContain("chat to Ann", Run("say Ann help mystic"));
            foreach (var (command, page) in new[] { ("help?", "PRITELIO additions:"), ("help all", "PRITELIO additions:"), ("help mystic", "MYSTIC DVERGR (1/2)"), ("help mystic 2", "MYSTIC BUYING (2/2)"), ("help sorting", "CONVEYOR STORAGE") })
                Assert.Contains("chat to Ann|PRITELIO Help: " + page, Run("wait 1.1", "say Ann " + command));
            // An unknown topic gets no reply.
            Assert.DoesNotContain("chat to Ann", Run("wait 1.1", "say Ann help nothing"));
            Run("wait 1.1"); int from = Output.Length;
            // Calls the Talker RPC directly as a whisper; only normal chat is expected to be
            // answered.
            Player.GetAllPlayers().Single().GetComponent<Talker>().RPC_Say(1001, (int)Talker.Type.Whisper, new UserInfo { Name = "Ann" }, "help");
            Assert.DoesNotContain("chat to Ann", Output.Substring(from));
        }
    }
}
