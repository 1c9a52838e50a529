// Stand-in of the game (TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement): the clan screen's
// member list and its rows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.Library;

namespace TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement
{
    /// <summary>One row of the member list, shown by the ClanLordTuple prefab.</summary>
    public class ClanLordItemVM : ViewModel
    {
        private readonly Hero _hero;
        private readonly Action<ClanLordItemVM> _onCharacterSelect;

        public ClanLordItemVM(Hero hero, Action<ClanLordItemVM> onCharacterSelect)
        {
            _hero = hero;
            _onCharacterSelect = onCharacterSelect;
            RefreshValues();
        }

        [DataSourceProperty]
        public string Name { get; private set; }

        public Hero GetHero() => _hero;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void RefreshValues()
        {
            base.RefreshValues();
            Name = _hero.Name;
            OnPropertyChanged(nameof(Name));
        }

        [DataSourceMethod]
        public void ExecuteSelect()
        {
            _onCharacterSelect(this);
        }
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.Categories
{
    /// <summary>The clan screen's member list: Family and Companions rows of the player clan's living heroes.</summary>
    public class ClanMembersVM : ViewModel
    {
        public ClanMembersVM()
        {
            RefreshMembersList();
        }

        /// <summary>
        /// The game keeps these rows in an MBBindingList, which notifies the bound UI of changes;
        /// this stub uses a plain List that notifies nothing.
        /// </summary>
        public List<ClanLordItemVM> Family { get; } = new List<ClanLordItemVM>();
        public List<ClanLordItemVM> Companions { get; } = new List<ClanLordItemVM>();
        public ClanLordItemVM CurrentSelectedMember { get; private set; }

        public void RefreshMembersList()
        {
            Family.Clear();
            Companions.Clear();
            CurrentSelectedMember = null;
            foreach (Hero hero in Clan.PlayerClan.Heroes.Where(h => h.IsAlive))
            {
                (hero.IsPlayerCompanion ? Companions : Family).Add(new ClanLordItemVM(hero, OnMemberSelection));
            }
        }

        public void SelectMember(Hero hero)
        {
            Family.Concat(Companions).FirstOrDefault(row => row.GetHero() == hero)?.ExecuteSelect();
        }

        private void OnMemberSelection(ClanLordItemVM member)
        {
            CurrentSelectedMember = member;
        }
    }
}
