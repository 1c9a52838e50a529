// Stand-in of the game (TaleWorlds.CampaignSystem.Party): parties and the party screen's logic, with the
// game's own recruiting rules. The PartyScreenLogic methods that a module patches keep the parameter
// names that its patches bind, and are never inlined.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem.Roster;

namespace TaleWorlds.CampaignSystem.Party
{
    public class MobileParty
    {
        public MobileParty()
        {
            Party = new PartyBase(this);
        }

        public static MobileParty MainParty { get; set; }

        public bool IsMainParty => this == MainParty;
        public PartyBase Party { get; }
        public TroopRoster MemberRoster { get; } = new TroopRoster();
        public TroopRoster PrisonRoster { get; } = new TroopRoster();
    }

    public class PartyBase
    {
        internal PartyBase(MobileParty mobileParty)
        {
            MobileParty = mobileParty;
        }

        public MobileParty MobileParty { get; }
    }

    public class PartyScreenData
    {
        /// <summary>How many of each prisoner may be recruited; heroes have no entry.</summary>
        public Dictionary<CharacterObject, int> RightRecruitableData { get; } = new Dictionary<CharacterObject, int>();
    }

    /// <summary>The party screen, opened on a party as its right-hand side (index 1 of the rosters).</summary>
    public class PartyScreenLogic
    {
        public enum TroopType { Member, Prisoner }

        public enum PartyRosterSide { None, Left, Right }

        public class PartyCommand
        {
            public CharacterObject Character { get; set; }
            public PartyRosterSide RosterSide { get; set; }
            public int TotalNumber { get; set; }
        }

        public PartyScreenLogic(MobileParty rightParty)
        {
            RightOwnerParty = rightParty.Party;
            MemberRosters = new[] { new TroopRoster(), rightParty.MemberRoster };
            PrisonerRosters = new[] { new TroopRoster(), rightParty.PrisonRoster };
            _openingMembers = rightParty.MemberRoster.GetTroopRoster();
            _openingPrisoners = rightParty.PrisonRoster.GetTroopRoster();
        }

        private readonly List<TroopRosterElement> _openingMembers;
        private readonly List<TroopRosterElement> _openingPrisoners;

        public PartyBase RightOwnerParty { get; }
        public TroopRoster[] MemberRosters { get; }
        public TroopRoster[] PrisonerRosters { get; }
        public PartyScreenData CurrentData { get; } = new PartyScreenData();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsPrisonerRecruitable(TroopType troopType, CharacterObject character, PartyRosterSide side)
        {
            return troopType == TroopType.Prisoner && side == PartyRosterSide.Right && !character.IsHero && RecruitableAmount(character) > 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetTroopRecruitableAmount(CharacterObject troop)
        {
            return RecruitableAmount(troop);
        }

        /// <summary>Moves TotalNumber prisoners to the members when the recruitable amount covers it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecruitPrisoner(PartyCommand command)
        {
            int amount = RecruitableAmount(command.Character);
            if (amount < command.TotalNumber)
            {
                return;
            }

            CurrentData.RightRecruitableData[command.Character] = amount - command.TotalNumber;
            PrisonerRosters[1].AddToCounts(command.Character, -command.TotalNumber);
            MemberRosters[1].AddToCounts(command.Character, command.TotalNumber);
        }

        /// <summary>Cancelling or resetting the screen: its party's rosters go back to how the screen opened.</summary>
        public void Reset()
        {
            Restore(MemberRosters[1], _openingMembers);
            Restore(PrisonerRosters[1], _openingPrisoners);
        }

        /// <summary>Confirms the screen, whose changes the rosters already hold; the stand-in has no rule that keeps it open.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DoneLogic()
        {
            return true;
        }

        private static void Restore(TroopRoster roster, List<TroopRosterElement> opening)
        {
            foreach (TroopRosterElement element in roster.GetTroopRoster())
            {
                roster.AddToCounts(element.Character, -element.Number);
            }
            foreach (TroopRosterElement element in opening)
            {
                roster.AddToCounts(element.Character, element.Number);
            }
        }

        private int RecruitableAmount(CharacterObject character)
        {
            return CurrentData.RightRecruitableData.TryGetValue(character, out int amount) ? amount : 0;
        }
    }
}
