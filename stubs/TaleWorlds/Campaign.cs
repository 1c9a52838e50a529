// Stand-in of the game (TaleWorlds.CampaignSystem): heroes, troops, clans and kingdoms, plain, with each
// link kept in step on both sides.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;

namespace TaleWorlds.CampaignSystem
{
    public class Hero
    {
        public enum CharacterStates { Active, Prisoner, Dead }

        private Clan _clan;

        public Hero(string name)
        {
            Name = name;
            CharacterObject = new CharacterObject(name, this);
        }

        /// <summary>
        /// In the game, MainHero has no setter and is taken from the campaign's player character;
        /// here it is a plain settable static that the caller fills.
        /// </summary>
        public static Hero MainHero { get; set; }

        public string Name { get; }
        public CharacterObject CharacterObject { get; }
        public CharacterStates HeroState { get; private set; }
        public bool IsPrisoner => HeroState == CharacterStates.Prisoner;
        public bool IsAlive => HeroState != CharacterStates.Dead;
        public PartyBase PartyBelongedToAsPrisoner { get; set; }
        public Clan CompanionOf { get; set; }
        public bool IsPlayerCompanion => CompanionOf != null && CompanionOf == Clan.PlayerClan;
        public Hero Father { get; set; }
        public Hero Mother { get; set; }
        public Hero Spouse { get; set; }

        public Clan Clan
        {
            get => _clan;
            set
            {
                _clan?.HeroList.Remove(this);
                _clan = value;
                _clan?.HeroList.Add(this);
            }
        }

        public void ChangeState(CharacterStates state) => HeroState = state;

        public override string ToString() => Name;
    }

    public class CharacterObject
    {
        /// <summary>An ordinary troop has no hero.</summary>
        public CharacterObject(string name, Hero hero = null)
        {
            Name = name;
            HeroObject = hero;
        }

        public string Name { get; }
        public Hero HeroObject { get; }
        public bool IsHero => HeroObject != null;

        public override string ToString() => Name;
    }

    public class Clan
    {
        internal readonly List<Hero> HeroList = new List<Hero>();
        internal readonly List<Settlement> SettlementList = new List<Settlement>();
        private Kingdom _kingdom;

        public Clan(string name, int companionLimit)
        {
            Name = name;
            // The game computes a clan's companion limit from its tier through the campaign's clan
            // tier model; this stub only stores the value given here.
            CompanionLimit = companionLimit;
        }

        public static Clan PlayerClan { get; set; }

        public string Name { get; }
        public Hero Leader { get; set; }
        public IReadOnlyList<Hero> Heroes => HeroList;
        public IReadOnlyList<Settlement> Settlements => SettlementList;

        /// <summary>The game's limit; the getter is what a module patches, so it is never inlined.</summary>
        public int CompanionLimit { [MethodImpl(MethodImplOptions.NoInlining)] get; set; }

        public Kingdom Kingdom
        {
            get => _kingdom;
            set
            {
                _kingdom?.ClanList.Remove(this);
                _kingdom = value;
                _kingdom?.ClanList.Add(this);
            }
        }

        public override string ToString() => Name;
    }

    public class Kingdom
    {
        internal readonly List<Clan> ClanList = new List<Clan>();

        public Kingdom(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public Clan RulingClan { get; set; }
        public IReadOnlyList<Clan> Clans => ClanList;

        public override string ToString() => Name;
    }
}
