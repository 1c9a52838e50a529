/*
 * Gives each clan-member row two bindable visibility flags and two click commands. The flags read
 * PromoteActions' eligibility checks for the row's hero. A command runs the matching action, logs
 * the outcome and, on success, finds the owning ClanMembersVM through the row's private callback
 * delegates, rebuilds its list and reselects the hero. OnRefresh is tied by the attribute to the
 * row's RefreshValues and re-announces both flags, so the buttons follow the hero's current state.
 */
using System;
using System.Reflection;
using Bannerlord.UIExtenderEx.Attributes;
using Bannerlord.UIExtenderEx.ViewModels;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement;
using TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.Categories;
using TaleWorlds.Library;

namespace CompanionTweaks
{
    /// <summary>
    /// Wires the two per-row action buttons onto the game's clan-member list items
    /// (<see cref="ClanLordItemVM"/>, the viewmodel behind the ClanLordTuple prefab).
    /// </summary>
    [ViewModelMixin("RefreshValues")]
    public sealed class ClanLordItemVMMixin : BaseViewModelMixin<ClanLordItemVM>
    {
        public ClanLordItemVMMixin(ClanLordItemVM vm) : base(vm)
        {
        }

        /// <summary>
        /// Recomputed on every read; a row without a hero gives false because IsInPlayerClan
        /// rejects null.
        /// </summary>
        [DataSourceProperty]
        public bool CanPromoteCompanion => PromoteActions.CanBecomeClanMember(GetTargetHero());

        [DataSourceProperty]
        public bool CanAdoptAsFamily => PromoteActions.CanBeAdopted(GetTargetHero());

        public override void OnRefresh()
        {
            // Without these notifications the UI keeps the visibility it read first, so a button
            // could stay shown after its hero stopped qualifying.
            OnPropertyChanged(nameof(CanPromoteCompanion));
            OnPropertyChanged(nameof(CanAdoptAsFamily));
        }

        [DataSourceMethod]
        public void ExecutePromoteAsClanMember()
        {
            ApplyPromotion(PromoteActions.ConvertToClanMember, "转为家族封臣");
        }

        [DataSourceMethod]
        public void ExecutePromoteAsFamily()
        {
            ApplyPromotion(PromoteActions.AdoptAsFamily, "收养为家人");
        }

        /// <summary>
        /// Each action re-checks eligibility itself, so a click on a stale button returns false and
        /// only logs a skip.
        /// </summary>
        private void ApplyPromotion(Func<Hero, bool> promote, string label)
        {
            Hero hero = GetTargetHero();
            bool ok = promote(hero);
            LogResult(label, hero, ok);

            if (ok)
            {
                RefreshMemberLists(hero);
            }
        }

        private void RefreshMemberLists(Hero promoted)
        {
            ClanMembersVM members = ResolveClanMembersVM();
            if (members == null)
            {
                // The action has already been applied by this point; only the on-screen list lags
                // behind.
                Log("未能定位 ClanMembersVM，列表未即时刷新（退出面板重进即可看到结果）。");
                return;
            }

            members.RefreshMembersList();
            // Coming from ApplyPromotion this is never null, since a successful action needs a
            // non-null, eligible hero.
            if (promoted != null)
            {
                members.SelectMember(promoted);
            }
        }

        /// <summary>
        /// Private callback fields of <see cref="ClanLordItemVM"/> whose delegate target may be the owning
        /// <see cref="ClanMembersVM"/>; the first match is used.
        /// </summary>
        private static readonly string[] CallbackFieldNames = { "_onRecall", "_onTalk", "_onCharacterSelect" };

        /// <summary>
        /// Returns the first named field whose value is a delegate bound to a ClanMembersVM
        /// instance. A field that doesn't exist makes GetField return null and is skipped, and so
        /// is a delegate whose Target is some other object.
        /// </summary>
        private ClanMembersVM ResolveClanMembersVM()
        {
            ClanLordItemVM vm = ViewModel;
            if (vm == null)
            {
                return null;
            }

            foreach (string fieldName in CallbackFieldNames)
            {
                FieldInfo field = typeof(ClanLordItemVM).GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance);
                if (field?.GetValue(vm) is Delegate del && del.Target is ClanMembersVM members)
                {
                    return members;
                }
            }
            return null;
        }

        private Hero GetTargetHero()
        {
            return ViewModel?.GetHero();
        }

        private static void LogResult(string action, Hero hero, bool ok)
        {
            string name = hero != null ? hero.Name.ToString() : "<null>";
            Log(ok ? action + " 成功：" + name : action + " 跳过（目标不合条件）：" + name);
        }

        private static void Log(string message)
        {
            SubModule.Log(message);
        }
    }
}
