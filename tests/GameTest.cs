using System;
using System.IO;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.MountAndBlade;
using Xunit;

// Harmony's patches and the game's main hero, player clan and main party are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A fresh campaign with both modules loaded as the game loads them; unloaded after each test.</summary>
    public abstract class GameTest : IDisposable
    {
        protected readonly ModuleLoader Loader = new ModuleLoader();
        protected readonly Hero Player = Hero.MainHero = new Hero("Player");
        protected readonly Clan PlayerClan = Clan.PlayerClan = new Clan("Player clan", 10);
        protected readonly MobileParty MainParty = MobileParty.MainParty = new MobileParty();

        protected GameTest()
        {
            Player.Clan = PlayerClan;
            MainParty.MemberRoster.AddToCounts(Player.CharacterObject, 1);
            Loader.Load(Path.Combine(AppContext.BaseDirectory, "Modules"));
        }

        public void Dispose() => Loader.Unload();

        protected static Hero Member(string name, Clan clan) => new Hero(name) { Clan = clan };
    }
}
