/*
 * Tests the companion module through the clan screen the way the game's UI drives it. Each test
 * builds a ClanMembersVM from the player clan and finds a hero's row. It then reads a button's
 * IsVisible binding or fires its Command.Click, using the names written in the patched
 * ClanLordTuple prefab, so the prefab insert and the view-model mixin are checked together. The
 * tests also check the raised companion limit of the player clan. Unloading through the Loader of
 * GameTest must undo both the limit and the buttons.
 */
using System.Linq;
using System.Xml;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement;
using TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.Categories;
using TaleWorlds.Library;
using Xunit;

namespace Tests
{
    public class CompanionTweaksTests : GameTest
    {
        /// <summary>
        /// These are the Ids of the two buttons that the module inserts into each row of the member
        /// list.
        /// </summary>
        private const string PromoteButton = "CompanionTweaksToClanMemberButton";
        private const string AdoptButton = "CompanionTweaksAdoptButton";

        /// <summary>
        /// Loads the prefab anew on every call, so the lookup sees the prefab as patched at the
        /// moment of the call.
        /// </summary>
        private static XmlElement Button(string id) =>
            (XmlElement)PrefabLoader.Load("ClanLordTuple").SelectSingleNode("//ButtonWidget[@Id='" + id + "']");

        /// <summary>Reads the button's IsVisible binding on the row, as the game's UI does.</summary>
        private static bool Shows(ClanMembersVM members, Hero hero, string buttonId) =>
            (bool)Row(members, hero).GetPropertyValue(Button(buttonId).GetAttribute("IsVisible").TrimStart('@'));

        /// <summary>
        /// Takes the command name from the button's Command.Click attribute, so the prefab and the
        /// mixin method must agree on it for the click to land.
        /// </summary>
        private static void Click(ClanMembersVM members, Hero hero, string buttonId) =>
            Row(members, hero).ExecuteCommand(Button(buttonId).GetAttribute("Command.Click"), null);

        /// <summary>
        /// Single throws unless the hero has exactly one row across Family and Companions.
        /// </summary>
        private static ClanLordItemVM Row(ClanMembersVM members, Hero hero) =>
            members.Family.Concat(members.Companions).Single(row => row.GetHero() == hero);

        /// <summary>
        /// A hero added through AddCompanionAction is a player companion, so its row lands in
        /// Companions when the view model is built.
        /// </summary>
        private Hero Companion(string name)
        {
            var hero = new Hero(name);
            AddCompanionAction.Apply(PlayerClan, hero);
            return hero;
        }

        [Fact]
        public void PlayerClanCompanionLimitReadsFifteenMoreUntilUnload()
        {
            // Worked case: the player clan reads 25 while the module is loaded and 10 once it is
            // unloaded, a raise of fifteen. A clan created with 10 still reads 10, so only the
            // player clan is raised.
            var other = new Clan("Other", 10);
            Assert.Equal(25, PlayerClan.CompanionLimit);
            Assert.Equal(10, other.CompanionLimit);

            Loader.Unload();
            Assert.Equal(10, PlayerClan.CompanionLimit);
        }

        [Fact]
        public void ClanLordTupleGetsBothButtonsLastUntilUnload()
        {
            // This is the path to the row's child list; the module's panel is appended as the last
            // child, holding the promote button first and the adopt button second.
            const string rowChildren = "/Prefab/Window/ButtonWidget/Children/ListPanel/Children";
            XmlNode last = PrefabLoader.Load("ClanLordTuple").SelectSingleNode(rowChildren).LastChild;
            Assert.Equal(new[] { PromoteButton, AdoptButton },
                last.SelectNodes("Children/ButtonWidget").Cast<XmlElement>().Select(b => b.GetAttribute("Id")));

            Loader.Unload();
            XmlNode children = PrefabLoader.Load("ClanLordTuple").SelectSingleNode(rowChildren);
            // After unload, the row's last child is the prefab's own TextWidget again, and no
            // button remains anywhere under it.
            Assert.Equal("TextWidget", children.LastChild.Name);
            Assert.Null(children.SelectSingleNode(".//ButtonWidget"));
        }

        [Fact]
        public void PromoteClickMakesACompanionAClanMember()
        {
            Hero companion = Companion("Elin");
            // Built after the companion joins, because the rows are read only when the view model
            // is made.
            var members = new ClanMembersVM();
            Assert.True(Shows(members, companion, PromoteButton));

            Click(members, companion, PromoteButton);
            Assert.Null(companion.CompanionOf);
            Assert.Same(PlayerClan, companion.Clan);
            Assert.Contains(members.Family, row => row.GetHero() == companion);
            // The clicked hero stays selected after its row moves from Companions to Family, and
            // the promote button is then hidden, since it is no longer a companion.
            Assert.Same(companion, members.CurrentSelectedMember.GetHero());
            Assert.False(Shows(members, companion, PromoteButton));
        }

        [Fact]
        public void AdoptClickMakesTheMainHeroAParent()
        {
            Hero companion = Companion("Farid");
            var members = new ClanMembersVM();
            Assert.True(Shows(members, companion, AdoptButton));

            Click(members, companion, AdoptButton);
            Assert.Same(Player, companion.Father);
            Assert.Null(companion.CompanionOf);
            Assert.Same(companion, members.CurrentSelectedMember.GetHero());
            Assert.False(Shows(members, companion, AdoptButton));
        }

        [Fact]
        public void AdoptIsRefusedForFamilyWithinFourGenerations()
        {
            // Builds an ancestry chain of father (1 up), grandfather (2), great-grandmother (3),
            // fourUp (4) and fiveUp (5), plus a child, a spouse and a half-sister who shares the
            // father. Adoption is refused up to four generations and allowed at five.
            Hero father = Player.Father = Member("Father", PlayerClan);
            Hero grandfather = father.Father = Member("Grandfather", PlayerClan);
            Hero greatGrandmother = grandfather.Mother = Member("Great-grandmother", PlayerClan);
            Hero fourUp = greatGrandmother.Father = Member("Four up", PlayerClan);
            Hero fiveUp = fourUp.Mother = Member("Five up", PlayerClan);
            Hero child = Member("Child", PlayerClan);
            child.Mother = Player;
            Hero spouse = Player.Spouse = Member("Spouse", PlayerClan);
            Hero halfSister = Member("Half-sister", PlayerClan);
            halfSister.Father = father;
            Hero stranger = Member("Stranger", PlayerClan);
            var members = new ClanMembersVM();

            foreach (Hero relative in new[] { father, child, spouse, halfSister, grandfather, fourUp })
            {
                Assert.False(Shows(members, relative, AdoptButton), relative.Name);
            }
            Assert.True(Shows(members, fiveUp, AdoptButton));
            Assert.True(Shows(members, stranger, AdoptButton));
            // The main hero's own row shows neither button.
            Assert.False(Shows(members, Player, AdoptButton));
            Assert.False(Shows(members, Player, PromoteButton));

            // A click on a hidden adopt button changes nothing: the spouse gets no father and no
            // member becomes selected, so the command checks the rule again rather than relying on
            // visibility.
            Click(members, spouse, AdoptButton);
            Assert.Null(spouse.Father);
            Assert.Null(members.CurrentSelectedMember);
        }
    }
}
