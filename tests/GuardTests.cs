/*
 * Tests that reserved coin drops, locked chests and held transactions block other actions. Each
 * test drives the host through the text commands of HostTest.Run, then checks what was printed and
 * the "show" lines of objects. The last test also calls Protocol.Run directly with a transfer
 * whose first stage always fails.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PrireBex.Tests
{
    public class GuardTests : HostTest
    {
        /// <summary>
        /// Prepare throws on every call, so Protocol.Run fails at its first stage; Held records
        /// whether Hold was called afterwards.
        /// </summary>
        private sealed class Unprepared : ITransfer
        { public bool Held; public void Prepare() => throw new System.Exception("changed before prepare"); public void Deliver() { } public void Debit() { } public void Complete() { } public void Hold(System.Exception e) => Held = true; }
        /// <summary>
        /// Returns the ZDO of the first active ZNetView whose prefab name matches; First throws if
        /// there is none.
        /// </summary>
        private static ZDO Zdo(string prefab) => Object.FindObjectsByType<ZNetView>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).First(v => Utils.GetPrefabName(v.gameObject) == prefab).GetZDO();

        [Fact]
        public void ReservedDropsAndLockedChestsAreGuarded()
        {
            Run("world 41", "wait 0.6"); Summon();
            // The buyer's magicbuy reserves the 400 dropped coins, so the buyer's own pickup is
            // expected to be refused.
            Run("player Ann 1 0 -1", "drop Coins 400 2 0 -1 Ann", "say Ann magicbuy");
            Assert.Contains("pickup refused|Ann|Coins x400", Run("pickup Ann"));
            try
            {
                // The static lifetime is cut to 5 s so the unreserved 50-coin drop despawns during
                // the 5.5 s wait while the reserved 400 stack stays; finally restores 3600 so
                // other tests keep the normal lifetime.
                ItemDrop.s_lifetime = 5;
                Run("drop Coins 50 2.5 0 -1 Ann");
                // Two stacks means the new 50 coins were not merged into the reserved stack.
                Assert.Equal(2, Objects("Coins").Length);
                Run("wait 5.5");
                Assert.Contains("|stack=400|", Objects("Coins").Single());
            }
            finally { ItemDrop.s_lifetime = 3600; }
            // After 10 s more the pickup is expected to take 410 coins: the reserved 400 plus the
            // new 10, since the 50 stack has despawned.
            Assert.Contains("pickup done|Ann|Coins x410", Run("wait 10", "drop Coins 10 2.5 0 -1 Ann", "pickup Ann"));

            Run("player Ann 10 0 0", "build piece_chest_wood 11 0 0 Ann", "drop Copper 5 10 0 0 Ann", "pickup Ann");
            // Sets the lock key straight on the chest's ZDO, with no command.
            ZDO chest = Zdo("piece_chest_wood"); chest.Set("pritelio•services1753•locked", 1);
            // Only the hit prints anything, and the chest stays intact, so open, takeall and stack
            // are all expected to do nothing on a locked chest.
            Assert.Equal("hit|piece_chest_wood|intact\n", Run("open Ann", "takeall Ann", "stack Ann", "hit Ann"));
            // Even with both owner setters given 1002, the show line is expected to keep owner
            // 1001 and no items, so the Copper the player carries was not stacked in.
            chest.SetOwner(1002); chest.SetOwnerInternal(1002);
            Assert.Contains("|owner=1001|items=|", Objects("piece_chest_wood").Single());
            chest.Set("pritelio•services1753•locked", 0);
            // With the lock flag cleared, opening is expected to succeed.
            Assert.Contains("rpc to Ann|OpenRespons|True", Run("open Ann"));
        }

        [Fact]
        public void AJournalPausesOnlyItsWorld()
        {
            // Any file in this world's held_transactions folder should pause services; the content
            // "{}" is arbitrary.
            Directory.CreateDirectory(Journals("42")); File.WriteAllText(Path.Combine(Journals("42"), "earlier.json"), "{}");
            Assert.Contains("SERVICES1753|PAUSED-held-journals-present|", Run("world 42", "wait 0.6"));
            Assert.Contains("Mystic: Services paused after an incomplete transaction.", Summon());
            Assert.Empty(Objects("DvergerMageSupport"));
            // Price listing and the read-only check are expected to keep working while paused;
            // each request waits 1.1 s first.
            Assert.Contains("chat to Ann|Mystic Dvergr: Mystic runestones", Run("wait 1.1", "say Ann magicprices"));
            Assert.Contains("Mystic: Read-only check:", Run("wait 1.1", "say Ann magiccheck"));
            // Only the world changes here, yet a summon is expected, so the pause applies to world
            // 42 alone.
            Assert.Contains("Mystic: Mystic summoned.", Run("world 43", "wait 3"));
        }

        [Fact]
        public void OnlyAStageFailingAfterTheJournalHoldsEverything()
        {
            Unprepared transfer = new Unprepared();
            Assert.False(Protocol.Run(transfer));
            Assert.False(transfer.Held);
            // Removing the prefab's Character makes the summon fail at a later stage than the
            // journal.
            Object.Destroy(ZNetScene.instance.GetPrefab("DvergerMageSupport").GetComponent<Character>());
            Run("world 44", "wait 0.6");
            Assert.Contains("SERVICES1753|HELD-NO-RETRY|summon|", Summon());
            // The journal file name is the transaction token that every held object must carry.
            string token = Path.GetFileNameWithoutExtension(Directory.GetFiles(Journals("44")).Single());
            string[] held = Objects("treasure_pile").Concat(Objects("DvergerMageSupport")).ToArray();
            // Five held objects: the four piles plus the summoned Mystic.
            Assert.Equal(5, held.Length);
            Assert.All(held, l => Assert.Contains("|pritelio•services1753•locked=1|pritelio•services1753•token=" + token + "|", l));
            // A hit on a held pile is expected to leave it intact, and any later mystic command
            // gets the paused answer.
            Assert.Contains("hit|treasure_pile|intact", Run("player Ann -4 0 -3", "hit Ann"));
            Assert.Contains("Mystic: Services paused after an incomplete transaction.", Run("wait 1.1", "say Ann mystic"));
        }
    }
}
