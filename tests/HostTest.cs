using System;
using System.IO;
using System.Linq;
using PrireBex.Example;

namespace PrireBex.Tests
{
    /// <summary>Starts the host as the program does, in a folder of its own, and reads what it prints.</summary>
    public abstract class HostTest : IDisposable
    {
        protected readonly string Root = Directory.CreateTempSubdirectory("prirebex").FullName;
        protected static readonly string Prices = Path.Combine(AppContext.BaseDirectory, "MYSTIC_PRICES.json");
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter console = Console.Out;
        protected Host Host;
        protected HostTest() { Console.SetOut(output); Start(); }
        protected void Start() => Host = new Host(Path.Combine(Root, "BepInEx"));
        protected string Output => output.ToString();
        /// <summary>Runs the lines and returns what they printed.</summary>
        protected string Run(params string[] lines) { int from = output.GetStringBuilder().Length; foreach (string line in lines) Host.Run(line); return output.ToString().Substring(from); }
        protected string[] Objects(string prefab) => Run("show").Split('\n').Where(l => l.StartsWith("show|" + prefab + "|")).ToArray();
        protected string Id(string prefab) => Objects(prefab)[0].Split('|')[2].Substring(3);
        /// <summary>Ann builds an enchanting table at x with four piles beside it and waits for the automatic summon.</summary>
        protected string Summon(int x = 0) => Run("player Ann " + x + " 0 -1", "build piece_enchantingtable " + x + " 0 0 Ann", "build treasure_pile " + (x - 2) + " 0 2 Ann", "build treasure_pile " + (x - 2) + " 0 -2 Ann",
            "build treasure_pile " + (x - 4) + " 0 2 Ann", "build treasure_pile " + (x - 4) + " 0 -2 Ann", "wait 1.1", "say Ann mystic", "wait 1.5");
        protected string Journals(string world) => Path.Combine(Root, "BepInEx", "BetaReports", "ConveyorMystic1753", world, "held_transactions");
        public void Dispose() { Console.SetOut(console); File.Delete(Prices); }
    }
}
