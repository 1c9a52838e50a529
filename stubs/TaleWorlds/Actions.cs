// Stand-in of the game (TaleWorlds.CampaignSystem.Actions): the campaign actions that the modules call.
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;

namespace TaleWorlds.CampaignSystem.Actions
{
    public static class AddHeroToPartyAction
    {
        public static void Apply(Hero hero, MobileParty party, bool isPrisoner)
        {
            var roster = isPrisoner ? party.PrisonRoster : party.MemberRoster;
            if (!roster.Contains(hero.CharacterObject))
            {
                roster.AddToCounts(hero.CharacterObject, 1);
            }
        }
    }

    public static class AddCompanionAction
    {
        public static void Apply(Clan clan, Hero hero)
        {
            hero.CompanionOf = clan;
            hero.Clan = clan;
        }
    }

    public static class ChangeOwnerOfSettlementAction
    {
        public static void ApplyByDefault(Hero hero, Settlement settlement)
        {
            settlement.OwnerClan = hero.Clan;
        }
    }

    public static class AdoptHeroAction
    {
        /// <summary>The main hero becomes the hero's parent, and the hero a member of the player clan.</summary>
        public static void Apply(Hero adoptedHero)
        {
            adoptedHero.Father = Hero.MainHero;
            adoptedHero.Clan = Clan.PlayerClan;
        }
    }
}
