/*
 * Tests the module that lets the main party recruit hero prisoners through the party screen. A
 * hero prisoner is built by setting its state, its holding party and a prison roster entry. The
 * party screen is then queried, a recruit is sent, and the screen is either cancelled with Reset
 * or confirmed with DoneLogic. Ordinary troops, the left roster side, other troop types and
 * parties other than the main party must keep the game's answer. Further tests cover how a
 * recruited clan leader's fortifications are handed on, the fix of stale prisoner flags at game
 * start, and the log line and unpatching that come with load and unload.
 */
using System;
using System.IO;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using Xunit;
using static TaleWorlds.CampaignSystem.Party.PartyScreenLogic;

namespace Tests
{
    public class ForceRecruitHeroesTests : GameTest
    {
        /// <summary>
        /// Sets all three marks a hero prisoner carries: the prisoner state, the holding party and
        /// an entry in that party's prison roster.
        /// </summary>
        private static Hero Prisoner(string name, MobileParty holder)
        {
            var hero = new Hero(name);
            hero.ChangeState(Hero.CharacterStates.Prisoner);
            hero.PartyBelongedToAsPrisoner = holder.Party;
            holder.PrisonRoster.AddToCounts(hero.CharacterObject, 1);
            return hero;
        }

        private static void Recruit(PartyScreenLogic screen, CharacterObject character)
        {
            // Sends one unit from the right side, the party's own prisoners, which is the only
            // side the module answers for.
            screen.RecruitPrisoner(new PartyCommand { Character = character, RosterSide = PartyRosterSide.Right, TotalNumber = 1 });
        }

        [Fact]
        public void HeroPrisonerIsRecruitedIntoTheMainPartyAndPlayerClan()
        {
            Hero hero = Prisoner("Cora", MainParty);
            var screen = new PartyScreenLogic(MainParty);

            // For a hero held by the main party, the patched screen reports the hero as
            // recruitable, with an amount of exactly 1.
            Assert.True(screen.IsPrisonerRecruitable(TroopType.Prisoner, hero.CharacterObject, PartyRosterSide.Right));
            Assert.Equal(1, screen.GetTroopRecruitableAmount(hero.CharacterObject));

            // A cancelled screen leaves the hero as it was.
            Recruit(screen, hero.CharacterObject);
            // Reset drops the pending recruit, so the hero keeps its prison roster entry and
            // prisoner state and stays without a clan.
            screen.Reset();
            Assert.True(MainParty.PrisonRoster.Contains(hero.CharacterObject));
            Assert.True(hero.IsPrisoner);
            Assert.Null(hero.Clan);

            Recruit(screen, hero.CharacterObject);
            // Only DoneLogic commits the recruit. The hero moves from the prison roster to the
            // member roster, becomes active, and joins the player clan as a member, not as a
            // companion.
            screen.DoneLogic();
            Assert.True(MainParty.MemberRoster.Contains(hero.CharacterObject));
            Assert.False(MainParty.PrisonRoster.Contains(hero.CharacterObject));
            Assert.Equal(Hero.CharacterStates.Active, hero.HeroState);
            Assert.Same(PlayerClan, hero.Clan);
            Assert.False(hero.IsPlayerCompanion);
        }

        [Fact]
        public void TroopsOtherSidesAndOtherPartiesKeepTheGamesAnswer()
        {
            var looter = new CharacterObject("Looter");
            MainParty.PrisonRoster.AddToCounts(looter, 5);
            Hero hero = Prisoner("Cora", MainParty);
            Hero member = Member("Dain", PlayerClan);
            MainParty.MemberRoster.AddToCounts(member.CharacterObject, 1);
            var screen = new PartyScreenLogic(MainParty);

            // An ordinary looter is not recruitable here, and its amount comes straight from the
            // game's recruitable data: setting 2 reads back 2.
            Assert.False(screen.IsPrisonerRecruitable(TroopType.Prisoner, looter, PartyRosterSide.Right));
            screen.CurrentData.RightRecruitableData[looter] = 2;
            Assert.Equal(2, screen.GetTroopRecruitableAmount(looter));
            // A hero asked about on the left side, or as a member troop, gets the game's false,
            // and a member's recruitable amount stays 0.
            Assert.False(screen.IsPrisonerRecruitable(TroopType.Prisoner, hero.CharacterObject, PartyRosterSide.Left));
            Assert.False(screen.IsPrisonerRecruitable(TroopType.Member, hero.CharacterObject, PartyRosterSide.Right));
            Assert.Equal(0, screen.GetTroopRecruitableAmount(member.CharacterObject));

            // A hero held by a party other than the main party keeps the game's answer.
            AssertHeroPrisonerKeepsTheGamesAnswer(new MobileParty());
        }

        /// <summary>The game's answer for a hero held by the party: not recruitable, and recruiting it changes nothing.</summary>
        private static void AssertHeroPrisonerKeepsTheGamesAnswer(MobileParty holder)
        {
            // This also runs on the main party after unload, where it checks that the patches are
            // gone.
            Hero held = Prisoner("Held", holder);
            var screen = new PartyScreenLogic(holder);
            Assert.False(screen.IsPrisonerRecruitable(TroopType.Prisoner, held.CharacterObject, PartyRosterSide.Right));
            Assert.Equal(0, screen.GetTroopRecruitableAmount(held.CharacterObject));
            Recruit(screen, held.CharacterObject);
            screen.DoneLogic();
            Assert.True(holder.PrisonRoster.Contains(held.CharacterObject));
            Assert.Null(held.Clan);
        }

        [Fact]
        public void RecruitedClanLeaderJoinsAsCompanionAndItsFortificationsAreHandedOn()
        {
            // A vassal's castle goes to the ruling clan's leader; its village stays.
            var kingdom = new Kingdom("Kingdom");
            Clan crown = LedClan("Crown", kingdom);
            kingdom.RulingClan = crown;
            Clan vassal = LedClan("Vassal", kingdom);
            var castle = new Settlement("Castle", true) { OwnerClan = vassal };
            var village = new Settlement("Village", false) { OwnerClan = vassal };
            RecruitLeader(vassal);
            Assert.Same(PlayerClan, vassal.Leader.Clan);
            Assert.True(vassal.Leader.IsPlayerCompanion);
            Assert.Same(crown, castle.OwnerClan);
            Assert.Same(vassal, village.OwnerClan);

            // The ruler's town goes to the first other living clan leader outside the player clan.
            Clan dead = LedClan("Dead leader", kingdom);
            dead.Leader.ChangeState(Hero.CharacterStates.Dead);
            Clan next = LedClan("Next", kingdom);
            var town = new Settlement("Town", true) { OwnerClan = crown };
            RecruitLeader(crown);
            Assert.Same(next, town.OwnerClan);

            // With no one to receive it, a lone kingdom's castle stays.
            var lone = new Kingdom("Lone");
            // The only clan of its kingdom has no other leader to hand the castle to, so the
            // castle stays with it.
            Clan only = LedClan("Only", lone);
            lone.RulingClan = only;
            var keep = new Settlement("Keep", true) { OwnerClan = only };
            RecruitLeader(only);
            Assert.Same(only, keep.OwnerClan);
        }

        private static Clan LedClan(string name, Kingdom kingdom)
        {
            var clan = new Clan(name, 10) { Kingdom = kingdom };
            clan.Leader = Member(name + " leader", clan);
            return clan;
        }

        private void RecruitLeader(Clan clan)
        {
            Hero leader = clan.Leader;
            // Only the prison roster entry and the prisoner state are set here, with no holding
            // party, and the assertions above show the recruit still goes through.
            MainParty.PrisonRoster.AddToCounts(leader.CharacterObject, 1);
            leader.ChangeState(Hero.CharacterStates.Prisoner);
            var screen = new PartyScreenLogic(MainParty);
            Recruit(screen, leader.CharacterObject);
            screen.DoneLogic();
        }

        [Fact]
        public void GameStartHealsStalePrisonerFlagsOnly()
        {
            // Stale is a member of the main party flagged prisoner with no holding party, so game
            // start clears its flag. Held has a holding party, and the main hero is excluded, so
            // both stay prisoners.
            Hero stale = Member("Stale", PlayerClan);
            Hero held = Member("Held", PlayerClan);
            held.PartyBelongedToAsPrisoner = new MobileParty().Party;
            foreach (Hero hero in new[] { stale, held, Player })
            {
                hero.ChangeState(Hero.CharacterStates.Prisoner);
            }
            MainParty.MemberRoster.AddToCounts(stale.CharacterObject, 1);
            MainParty.MemberRoster.AddToCounts(held.CharacterObject, 1);

            Loader.OnGameInitializationFinished(new Game());
            Assert.False(stale.IsPrisoner);
            Assert.True(held.IsPrisoner);
            Assert.True(Player.IsPrisoner);
        }

        [Fact]
        public void LoadLogsEachPatchAndUnloadGivesBackTheGamesAnswers()
        {
            // Unloads the loader of GameTest first, so that the new loader's patches and log lines
            // are the only ones.
            Loader.Unload();
            var output = new StringWriter();
            TextWriter console = Console.Out;
            // Console output is captured only while loading and is restored in finally, even when
            // Load throws.
            Console.SetOut(output);
            var loader = new ModuleLoader();
            try
            {
                loader.Load(Path.Combine(AppContext.BaseDirectory, "Modules"));
            }
            finally
            {
                Console.SetOut(console);
            }
            foreach (string target in new[] { "IsPrisonerRecruitable", "GetTroopRecruitableAmount", "RecruitPrisoner", "DoneLogic" })
            {
                // The module writes one log line per patched PartyScreenLogic method, made of its
                // bracketed tag, the fixed text shown and the method name.
                Assert.Contains("[ForceRecruitHeroes] 已注入：PartyScreenLogic." + target, output.ToString());
            }

            loader.Unload();
            // After this loader's unload, a hero prisoner of the main party gets the game's answer
            // again.
            AssertHeroPrisonerKeepsTheGamesAnswer(MainParty);
        }
    }
}
