// The example: plays the game's part. It loads both modules through the game's module loader, sets up a
// small campaign, drives each job once and prints what happened.
using System;
using System.IO;
using System.Linq;
using System.Xml;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement;
using TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.Categories;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using static TaleWorlds.CampaignSystem.Party.PartyScreenLogic;

Console.WriteLine("== Loading the modules");
var loader = new ModuleLoader();
loader.Load(Path.Combine(AppContext.BaseDirectory, "Modules"));

// The campaign: the player's clan and party, and a kingdom with a ruling clan and a vassal clan.
Hero player = Hero.MainHero = new Hero("Player");
Clan playerClan = Clan.PlayerClan = new Clan("Player clan", 3);
player.Clan = playerClan;
MobileParty party = MobileParty.MainParty = new MobileParty();
party.MemberRoster.AddToCounts(player.CharacterObject, 1);

var kingdom = new Kingdom("North Kingdom");
Clan crown = NewClan("Crown clan", "King Aldric", kingdom);
kingdom.RulingClan = crown;
Clan stone = NewClan("Stone clan", "Lord Bertram", kingdom);
// The true and false arguments separate the castle from the village. Recruiting Bertram, Stone
// clan's leader, hands the castle to the ruling Crown clan and leaves the village with Stone clan,
// as the recruiting tests assert.
var castle = new Settlement("Stonekeep castle", true) { OwnerClan = stone };
var village = new Settlement("Millbrook village", false) { OwnerClan = stone };

var looter = new CharacterObject("Looter");
var wanderer = new Hero("Wanderer Cora");
Hero bertram = stone.Leader;
party.PrisonRoster.AddToCounts(looter, 5);
foreach (Hero prisoner in new[] { wanderer, bertram })
{
    // A hero prisoner needs all three of these: the prisoner state, the party holding it, and an
    // entry in that party's prison roster.
    prisoner.ChangeState(Hero.CharacterStates.Prisoner);
    prisoner.PartyBelongedToAsPrisoner = party.Party;
    party.PrisonRoster.AddToCounts(prisoner.CharacterObject, 1);
}

// Dain is a player clan member in the member roster, flagged prisoner but held by no party. Game
// start turns this case back to active, while a hero held by some party, or the main hero, keeps
// the flag.
var dain = new Hero("Old friend Dain") { Clan = playerClan };
dain.ChangeState(Hero.CharacterStates.Prisoner);
party.MemberRoster.AddToCounts(dain.CharacterObject, 1);

Console.WriteLine("\n== Game start (an old save: Dain is a member still flagged prisoner)");
loader.OnGameInitializationFinished(new Game());
Console.WriteLine($"Dain: {dain.HeroState}");

Console.WriteLine("\n== Party screen of the main party");
var screen = new PartyScreenLogic(party);
// This is the game's own recruitable data, so GetTroopRecruitableAmount returns 3 for the looter
// unchanged, while each hero prisoner reports 1.
screen.CurrentData.RightRecruitableData[looter] = 3;
foreach (CharacterObject troop in new[] { looter, wanderer.CharacterObject, bertram.CharacterObject })
{
    Console.WriteLine($"{troop}: recruitable {screen.IsPrisonerRecruitable(TroopType.Prisoner, troop, PartyRosterSide.Right)}, amount {screen.GetTroopRecruitableAmount(troop)}");
}
Recruit(wanderer);
// Reset cancels the screen, which drops the pending recruit of Cora, so she stays a prisoner with
// no clan.
screen.Reset();
Console.WriteLine("Cancelled the screen");
PrintRecruit(wanderer);
Recruit(wanderer);
Recruit(bertram);
// DoneLogic commits both recruits. Cora becomes an active member of the main party and the player
// clan, not a companion. Bertram, a clan leader, joins as a companion, and his castle passes to
// the ruling clan.
screen.DoneLogic();
Console.WriteLine("Confirmed the screen");
PrintRecruit(wanderer);
PrintRecruit(bertram);
Console.WriteLine($"{castle} owned by {castle.OwnerClan}; {village} owned by {village.OwnerClan}");

Console.WriteLine("\n== Clan screen");
var elin = new Hero("Companion Elin");
AddCompanionAction.Apply(playerClan, elin);
// Gwen shares the main hero's father, which puts her within four generations of the player, so her
// adopt click is refused.
var gwen = new Hero("Sister Gwen") { Father = player.Father = new Hero("Old father"), Clan = playerClan };
// ClanMembersVM reads the player clan's living heroes once, when it is built, so it must come
// after every hero above has joined.
var members = new ClanMembersVM();
XmlDocument tuple = PrefabLoader.Load("ClanLordTuple");
// These are the row prefab's buttons that carry a click command, the module's inserted buttons
// among them.
XmlNodeList buttons = tuple.SelectNodes("//ButtonWidget[@Command.Click]");
PrintRows();
Click(bertram, "ExecutePromoteAsClanMember");
Click(elin, "ExecutePromoteAsFamily");
Console.WriteLine("A refused click, 收养 on the sister:");
Click(gwen, "ExecutePromoteAsFamily");

Console.WriteLine("\n== Companion limit (the game's: 3)");
// The module raises only the player clan's limit, by fifteen, so this prints 18 for the player
// clan and 3 for Stone clan.
Console.WriteLine($"{playerClan}: {playerClan.CompanionLimit}; {stone}: {stone.CompanionLimit}");

Console.WriteLine("\n== Unloading the modules");
loader.Unload();
Console.WriteLine($"{playerClan}: {playerClan.CompanionLimit}; ClanLordTuple buttons: {PrefabLoader.Load("ClanLordTuple").SelectNodes("//ButtonWidget[@Command.Click]").Count}");

static Clan NewClan(string name, string leaderName, Kingdom kingdom)
{
    var clan = new Clan(name, 3) { Kingdom = kingdom };
    clan.Leader = new Hero(leaderName) { Clan = clan };
    return clan;
}

void Recruit(Hero hero)
{
    // Sends one unit of the hero from the right side, the party's own prison roster, as the party
    // screen would.
    screen.RecruitPrisoner(new PartyCommand { Character = hero.CharacterObject, RosterSide = PartyRosterSide.Right, TotalNumber = 1 });
    Console.WriteLine($"Recruit {hero}");
}

void PrintRecruit(Hero hero)
{
    Console.WriteLine($"  {hero}: member {party.MemberRoster.Contains(hero.CharacterObject)}, {hero.HeroState}, clan {hero.Clan?.ToString() ?? "-"}, companion {hero.IsPlayerCompanion}");
}

void PrintRows()
{
    foreach (ClanLordItemVM row in members.Family.Concat(members.Companions))
    {
        // A button counts as shown when the row property named by its IsVisible binding, with the
        // leading @ removed, reads true; the module's mixin answers these reads.
        string shown = string.Join(" ", buttons.Cast<XmlElement>()
            .Where(b => (bool)row.GetPropertyValue(b.GetAttribute("IsVisible").TrimStart('@')))
            .Select(b => b.SelectSingleNode(".//TextWidget/@Text").Value));
        string group = members.Family.Contains(row) ? "Family" : "Companions";
        Console.WriteLine($"  {group,-10} {row.Name,-16} buttons: {(shown.Length > 0 ? shown : "-")}");
    }
    Console.WriteLine($"  selected: {members.CurrentSelectedMember?.Name ?? "-"}");
}

void Click(Hero hero, string command)
{
    // First throws when the hero has no row, so the hero must be alive and in the player clan's
    // lists at the time of the click.
    ClanLordItemVM row = members.Family.Concat(members.Companions).First(r => r.GetHero() == hero);
    Console.WriteLine($"Click {command} on {hero}:");
    row.ExecuteCommand(command, null);
    PrintRows();
}
