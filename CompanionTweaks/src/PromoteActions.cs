using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;

namespace CompanionTweaks
{
    /// <summary>
    /// The two status transitions offered on clan members:
    /// <list type="bullet">
    ///   <item><description><see cref="ConvertToClanMember"/> — "转为家族封臣": a player companion in the player's clan drops its
    ///   companion link and is reassigned to the clan.</description></item>
    ///   <item><description><see cref="AdoptAsFamily"/> — "收养为家人": drops the companion link and applies the game's adoption action.</description></item>
    /// </list>
    /// </summary>
    internal static class PromoteActions
    {
        /// <summary>How many generations up to walk when looking for an ancestor.</summary>
        private const int MaxGenerations = 4;

        /// <summary>
        /// Only heroes flagged as player companions qualify here. Adoption has no such flag check
        /// and accepts any other living member of the player clan who is not already related.
        /// </summary>
        internal static bool CanBecomeClanMember(Hero hero)
        {
            return IsInPlayerClan(hero) && hero.IsPlayerCompanion;
        }

        internal static bool CanBeAdopted(Hero hero)
        {
            return IsInPlayerClan(hero) && !IsAlreadyFamily(hero);
        }

        /// <summary>
        /// Returns false and changes nothing when the check fails. On success the companion link is
        /// gone and the hero's clan is the player clan.
        /// </summary>
        internal static bool ConvertToClanMember(Hero hero)
        {
            if (!CanBecomeClanMember(hero))
            {
                return false;
            }

            ClearCompanionIdentity(hero);
            hero.Clan = Clan.PlayerClan;
            return true;
        }

        internal static bool AdoptAsFamily(Hero hero)
        {
            if (!CanBeAdopted(hero))
            {
                return false;
            }

            // The companion link is cleared before the adoption action runs. For a hero with no
            // link this changes nothing.
            ClearCompanionIdentity(hero);
            AdoptHeroAction.Apply(hero);
            return true;
        }

        internal static bool IsInPlayerClan(Hero hero)
        {
            Clan clan = Clan.PlayerClan;
            // The null check comes first, so no member is read on null. The player's own hero,
            // dead heroes and a missing player clan all give false.
            return hero != null && hero != Hero.MainHero && hero.IsAlive && clan != null && hero.Clan == clan;
        }

        /// <summary>
        /// Clears the hero's <c>CompanionOf</c> link if it is set.
        /// </summary>
        private static void ClearCompanionIdentity(Hero hero)
        {
            if (hero.CompanionOf != null)
            {
                hero.CompanionOf = null;
            }
        }

        private static bool IsAlreadyFamily(Hero hero)
        {
            Hero player = Hero.MainHero;

            if (hero.Father == player || hero.Mother == player || player.Father == hero || player.Mother == hero)
            {
                return true;
            }
            if (player.Spouse == hero || hero.Spouse == player)
            {
                return true;
            }

            // siblings (full or half): share a parent
            if (hero.Father != null && hero.Father == player.Father)
            {
                return true;
            }
            if (hero.Mother != null && hero.Mother == player.Mother)
            {
                return true;
            }

            // one is an ancestor of the other within MaxGenerations
            return ReachesAncestorWithin(hero, player) || ReachesAncestorWithin(player, hero);
        }

        /// <summary>True if walking up parent links from <paramref name="start"/> (up to <see cref="MaxGenerations"/> levels) reaches <paramref name="target"/>.</summary>
        private static bool ReachesAncestorWithin(Hero start, Hero target)
        {
            if (start == null || target == null)
            {
                return false;
            }

            List<Hero> frontier = new List<Hero> { start };
            // Pass 0 checks the start's two parents and pass 3 checks up to 16
            // great-great-grandparents. Shared ancestors are not deduplicated and may be queued
            // twice; the depth cap bounds the work.
            for (int depth = 0; depth < MaxGenerations && frontier.Count > 0; depth++)
            {
                List<Hero> next = new List<Hero>();
                foreach (Hero current in frontier)
                {
                    Hero father = current.Father;
                    Hero mother = current.Mother;
                    if (father == target || mother == target)
                    {
                        return true;
                    }
                    if (father != null)
                    {
                        next.Add(father);
                    }
                    if (mother != null)
                    {
                        next.Add(mother);
                    }
                }
                frontier = next;
            }
            return false;
        }
    }
}
