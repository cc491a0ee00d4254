/*
 * Builds the default runestone price list, validates replacement lists against it, and detects
 * conveyor conversions of ore or scrap into metal. Validate compares item names with
 * DefaultOffers, so the two must change together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
namespace PrireBex { public sealed class Offer{ public string Item; public int Coins; public string Label; }
public static class Rules{ public static readonly string[] KnownMetals=new[]{"Copper","Tin","Bronze","Iron","Silver","BlackMetal","Flametal","FlametalNew","Cobalt_bal","Cupronickel_bal","DarkSteel_bal","Erythium_bal","Frosteel_bal","Lead_bal","Nickel_bal","TernarySilver_bal","Thorium_bal","Vanadium_bal","Zinc_bal"};
 public static readonly string[] Ranks=new[]{"Magic","Rare","Epic","Legendary","Mythic","Ancient"};
 /// <summary>
 /// Adds an ordinary and an etched offer per rank, giving twelve distinct prices; Epic yields
 /// RunestoneEpic at 400 and EtchedRunestoneEpic at 550.
 /// </summary>
 public static Offer[] DefaultOffers(){var c=new[]{200,300,400,500,600,700};var e=new[]{350,450,550,650,850,998};var o=new List<Offer>();for(int i=0;i<Ranks.Length;i++){o.Add(new Offer{Item="Runestone"+Ranks[i],Coins=c[i],Label=Ranks[i]+" runestone"});o.Add(new Offer{Item="EtchedRunestone"+Ranks[i],Coins=e[i],Label=Ranks[i]+" etched runestone"});}return o.ToArray();}
 /// <summary>
 /// Null entries are rejected before prices are read; with exactly twelve entries, a duplicated
 /// item leaves another item missing, so SetEquals fails.
 /// </summary>
 public static void Validate(Offer[] offers){if(offers==null||offers.Length!=12||offers.Any(o=>o==null||o.Coins<200||o.Coins>999)||offers.Select(o=>o.Coins).Distinct().Count()!=12||!new HashSet<string>(offers.Select(o=>o.Item)).SetEquals(DefaultOffers().Select(o=>o.Item)))throw new Exception("Mystic offers must contain each ordinary/etched Epic Loot runestone exactly once with unique prices 200–999.");}
 public static string Label(string s){return s==null?"":Regex.Replace(s,"<[^>]*>","").Trim().ToLowerInvariant();}
 /// <summary>
 /// Source must contain Ore or Scrap in any case; target is a listed metal matched
 /// case-sensitively, or an Ingot/Bar name, e.g. IronOre to IronIngot_bal.
 /// </summary>
 public static bool MetalOutput(string from,string to){if(string.IsNullOrEmpty(from)||string.IsNullOrEmpty(to))return false;var source=from.IndexOf("Ore",StringComparison.OrdinalIgnoreCase)>=0||from.IndexOf("Scrap",StringComparison.OrdinalIgnoreCase)>=0;if(!source)return false;return KnownMetals.Contains(to,StringComparer.Ordinal)||Regex.IsMatch(to,"(^Ingot|Ingot(?:_(bal|DO))?$|^Bar_|_Bar(?:_(bal|DO))?$)",RegexOptions.IgnoreCase);}
 /// <summary>
 /// With moved 100, now 115 is recent; now 116 or 99 is not.
 /// </summary>
 public static bool Recent(long moved,long now,int moving,int carried)=>carried==1&&moving==0&&moved>0&&now>=moved&&now-moved<=15;}
}
