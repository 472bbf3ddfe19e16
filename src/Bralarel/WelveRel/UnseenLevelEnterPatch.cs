/*
 * After a level's OnEnter runs, hands that level to both population managers, creating either one
 * on first use.
 */
using HarmonyLib;

namespace Bralarel.WelveRel
{
    [HarmonyPatch(typeof(M_Level), nameof(M_Level.OnEnter))]
    public static class UnseenLevelEnterPatch
    {
        [HarmonyPostfix]
        public static void Postfix(M_Level __instance)
        {
            if (__instance != null)
            {
                UnseenPopulationManager.GetOrCreate().SetCurrentLevel(__instance);
                CimimPopulationManager.GetOrCreate().SetCurrentLevel(__instance);
            }
        }
    }
}
