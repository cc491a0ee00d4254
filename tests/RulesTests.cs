/*
 * Tests the pure price, label, metal and timing rules of Rules without starting a host. The
 * assembly attribute turns off parallel test runs for the whole test assembly; HostTest swaps the
 * global Console.Out, and the stub scene is a static list, so parallel hosts would mix their
 * output and objects.
 */
using System;
using System.Linq;
using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrireBex.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Applies one change to the array DefaultOffers returns and hands it back, so each case
        /// breaks exactly one rule.
        /// </summary>
        private static Offer[] With(Action<Offer[]> change) { Offer[] o = Rules.DefaultOffers(); change(o); return o; }

        [Fact]
        public void DefaultOffersHaveTwelveDistinctPricesAndValidate()
        {
            Offer[] offers = Rules.DefaultOffers();
            // Twelve distinct prices let a coin amount identify one offer.
            Assert.Equal(12, offers.Select(o => o.Coins).Distinct().Count());
            Assert.Equal(400, offers.Single(o => o.Item == "RunestoneEpic").Coins);
            Assert.Equal(550, offers.Single(o => o.Item == "EtchedRunestoneEpic").Coins);
            Rules.Validate(offers);
        }

        [Fact]
        public void ValidateRefusesBrokenLists()
        {
            // Refused in turn: a null list, one offer missing, a null entry, a duplicate item, a
            // duplicate price, and prices of 199 and 1000.
            Assert.ThrowsAny<Exception>(() => Rules.Validate(null));
            Assert.ThrowsAny<Exception>(() => Rules.Validate(Rules.DefaultOffers().Skip(1).ToArray()));
            Assert.ThrowsAny<Exception>(() => Rules.Validate(With(o => o[3] = null)));
            Assert.ThrowsAny<Exception>(() => Rules.Validate(With(o => o[1].Item = o[0].Item)));
            Assert.ThrowsAny<Exception>(() => Rules.Validate(With(o => o[1].Coins = o[0].Coins)));
            Assert.ThrowsAny<Exception>(() => Rules.Validate(With(o => o[0].Coins = 199)));
            Assert.ThrowsAny<Exception>(() => Rules.Validate(With(o => o[0].Coins = 1000)));
        }

        [Fact]
        public void LabelStripsTagsTrimsAndLowercases()
        {
            // Tags are removed before trimming and lowercasing, so only "MeTal" remains.
            Assert.Equal("metal", Rules.Label("  <color=yellow>MeTal</color> "));
            Assert.Equal("", Rules.Label(null));
        }

        [Fact]
        public void MetalOutputNeedsOreOrScrapAndAMetalTarget()
        {
            Assert.True(Rules.MetalOutput("CopperOre", "Copper"));
            // The source match ignores case ("ironscrap") while the target match does not
            // ("copper" fails at 467).
            Assert.True(Rules.MetalOutput("ironscrap", "IronIngot_bal"));
            Assert.True(Rules.MetalOutput("NickelOre", "Bar_Nickel"));
            Assert.False(Rules.MetalOutput("Wood", "Copper"));
            Assert.False(Rules.MetalOutput("CopperOre", "copper"));
            Assert.False(Rules.MetalOutput("CopperOre", "Coal"));
            Assert.False(Rules.MetalOutput(null, "Copper"));
        }

        [Fact]
        public void RecentHoldsFifteenSecondsForCarriedStillCargo()
        {
            // By position: a start time and the current time, in seconds; the window runs from 0
            // to 15 s inclusive, so 115 passes and 116 fails.
            Assert.True(Rules.Recent(100, 100, 0, 1));
            Assert.True(Rules.Recent(100, 115, 0, 1));
            Assert.False(Rules.Recent(100, 116, 0, 1));
            // A current time before the start time fails.
            Assert.False(Rules.Recent(100, 99, 0, 1));
            // A third argument of 1, or a fourth of 0, fails even within the window.
            Assert.False(Rules.Recent(100, 105, 1, 1));
            Assert.False(Rules.Recent(100, 105, 0, 0));
            // A start time of 0 fails even 5 s later.
            Assert.False(Rules.Recent(0, 5, 0, 1));
        }
    }
}
