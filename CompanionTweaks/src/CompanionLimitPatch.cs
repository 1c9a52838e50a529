using TaleWorlds.CampaignSystem;

namespace CompanionTweaks
{
    /// <summary>
    /// Raise the standard companion cap by <see cref="Bonus"/> when the value is
    /// queried on the player's clan.
    /// </summary>
    internal static class CompanionLimitPatch
    {
        internal const int Bonus = 15;

        /// <summary>
        /// Runs after the original getter, and only the player clan gets the bonus: a base limit of
        /// 10 reads as 25.
        /// </summary>
        internal static void Postfix(Clan __instance, ref int __result)
        {
            if (__instance == null || __instance != Clan.PlayerClan)
            {
                return;
            }
            __result += Bonus;
        }
    }
}
