// Stand-in for the one HarmonyX member (BepInEx's Harmony) that the plug-in calls and Lib.Harmony lacks.
namespace HarmonyLib { public static class HarmonyXExtensions { public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id); } }
