/*
 * Harmony patches on PartyScreenLogic let heroes in the main party's prisoner roster be recruited,
 * and carry out the recruit only when the screen is confirmed. The recruitability and amount
 * postfixes widen what vanilla allows. The RecruitPrisoner prefix fills the recruitable count so
 * vanilla's deduction has room, and the record postfix stores each command per screen in
 * PendingRecruits. DoneLogic_Postfix replays the stored commands through RecruitPrisoner_Postfix.
 * That method moves the hero into the main party, sets its state to Active, joins it to the player
 * clan and, for a former clan leader, hands the old clan's fortifications to another leader of its
 * kingdom. HealStalePrisonerFlags is a separate load-time repair.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;

namespace ForceRecruitHeroes
{
    /// <summary>
    /// Harmony 补丁：使囚犯界面可征募任意 Hero（含玩家阵营与交战阵营的英雄）。
    /// </summary>
    internal static class HeroRecruitPatches
    {
        // Recruit commands per screen, the latest per character, kept until the screen is confirmed.
        private static readonly ConditionalWeakTable<PartyScreenLogic, Dictionary<CharacterObject, PartyScreenLogic.PartyCommand>> PendingRecruits =
            new ConditionalWeakTable<PartyScreenLogic, Dictionary<CharacterObject, PartyScreenLogic.PartyCommand>>();

        /// <summary>
        /// PartyScreenLogic.IsPrisonerRecruitable 后置：
        ///   对右侧俘虏名单中的 Hero 强制返回可征召；普通兵种不动。
        /// </summary>
        internal static void IsPrisonerRecruitable_Postfix(PartyScreenLogic __instance, PartyScreenLogic.TroopType troopType, CharacterObject character, PartyScreenLogic.PartyRosterSide side, ref bool __result)
        {
            // Only heroes that vanilla rejects on the main party's screen get here; ordinary troops,
            // other parties' screens and heroes vanilla already allows leave the result untouched.
            if (__result || !IsHeroPrisonerOfPlayer(__instance, character))
            {
                return;
            }

            // Only entries listed as prisoners are widened; heroes in the member rosters keep
            // vanilla's answer.
            if (troopType != PartyScreenLogic.TroopType.Prisoner)
            {
                return;
            }

            // 仅允许从俘虏方（右侧）征召，不影响己方（左侧）操作
            if (side != PartyScreenLogic.PartyRosterSide.Right)
            {
                return;
            }

            // Reached only for a hero on the main party's screen, listed as a prisoner on the
            // right side, that vanilla refused.
            __result = true;
        }

        /// <summary>
        /// 后置补丁：将 Hero 的可征召数量提升到其在右侧（俘虏侧）名单中的数量。
        /// </summary>
        internal static void GetTroopRecruitableAmount_Postfix(PartyScreenLogic __instance, CharacterObject troop, ref int __result)
        {
            // Only hero characters on the main party's screen are adjusted; every other call keeps
            // vanilla's amount.
            if (!IsHeroPrisonerOfPlayer(__instance, troop))
            {
                return;
            }

            // The result is only raised, never lowered. For example, vanilla 0 with one copy of
            // the hero in prisoner roster 1 gives 1, while vanilla 2 with a count of 1 stays 2.
            int prisonerCount = GetPrisonerCount(__instance, troop);
            if (prisonerCount > __result)
            {
                __result = prisonerCount;
            }
        }

        /// <summary>
        /// 征召扣减在 CurrentData 上进行。
        /// 前置补丁在扣减前将其填充为俘虏名单中的数量，规避扣减越界。
        /// </summary>
        internal static void RecruitPrisoner_Prefix(PartyScreenLogic __instance, PartyScreenLogic.PartyCommand command)
        {
            // A null command gives a null character, which the check below rejects, so no separate
            // null test on command is needed.
            CharacterObject character = command?.Character;
            if (!IsHeroPrisonerOfPlayer(__instance, character))
            {
                return;
            }

            PartyScreenData data = __instance.CurrentData;
            if (data?.RightRecruitableData == null)
            {
                return;
            }

            // Example: the hero has 1 in prisoner roster 1 and an entry of 0 here. The entry
            // becomes 1, so vanilla's deduction ends at 0. A count of 0 leaves the entry as it
            // was.
            var prisonerCount = GetPrisonerCount(__instance, character);
            if (prisonerCount > 0)
            {
                data.RightRecruitableData[character] = prisonerCount;
            }
        }

        /// <summary>
        /// 后置补丁：记下征召命令。取消界面时名单会还原，故待界面确认后再处理。
        /// </summary>
        internal static void RecruitPrisoner_RecordPostfix(PartyScreenLogic __instance, PartyScreenLogic.PartyCommand command)
        {
            // Every call is recorded without filtering by side or hero, and
            // RecruitPrisoner_Postfix does the filtering at replay. A later command for the same
            // character replaces the earlier one. The weak table does not keep the logic object
            // alive.
            PendingRecruits.GetOrCreateValue(__instance)[command.Character] = command;
        }

        /// <summary>
        /// PartyScreenLogic.DoneLogic 后置：界面确认后，对记下的征召逐一执行 RecruitPrisoner_Postfix。
        /// </summary>
        internal static void DoneLogic_Postfix(PartyScreenLogic __instance, bool __result)
        {
            // If DoneLogic reports false, the entry is kept, so its commands are replayed on a
            // later successful confirm of the same screen.
            if (!__result || !PendingRecruits.TryGetValue(__instance, out var commands))
            {
                return;
            }

            // The entry is removed before replaying, so each recorded command is applied at most
            // once per screen.
            PendingRecruits.Remove(__instance);
            foreach (PartyScreenLogic.PartyCommand command in commands.Values)
            {
                RecruitPrisoner_Postfix(__instance, command);
            }
        }

        /// <summary>
        /// 征召确认后将 Hero 并入己方主队并解除俘虏状态，必要时转入玩家家族。
        /// </summary>
        internal static void RecruitPrisoner_Postfix(PartyScreenLogic __instance, PartyScreenLogic.PartyCommand command)
        {
            // Commands from the left side are skipped; only recruits out of the right-hand
            // prisoner list are handled.
            if (command.RosterSide != PartyScreenLogic.PartyRosterSide.Right)
            {
                return;
            }

            CharacterObject character = command.Character;
            if (!IsHeroPrisonerOfPlayer(__instance, character))
            {
                return;
            }

            // Act only if the character is in member roster 1 when the screen is confirmed. Otherwise
            // (the game refused the recruit, or the screen was reset) it is treated as not having happened.
            if (!__instance.MemberRosters[1].Contains(character))
            {
                return;
            }

            Hero hero = character.HeroObject;
            MobileParty playerParty = MobileParty.MainParty;
            // The player's own hero is never moved, and nothing happens when there is no main
            // party.
            if (hero == null || hero == Hero.MainHero || playerParty == null)
            {
                return;
            }

            // The hero joins as a member first. If it is still flagged as a prisoner afterwards,
            // its state is set to Active explicitly.
            AddHeroToPartyAction.Apply(hero, playerParty, isPrisoner: false);
            if (hero.IsPrisoner)
            {
                hero.ChangeState(Hero.CharacterStates.Active);
            }

            // 俘虏的原阵营归属并不满足“属于玩家阵营”的条件，需显式归队
            Clan oldClan = hero.Clan;
            // Old clan, kingdom and leadership are read before any clan change, because afterwards
            // hero.Clan is the player clan and the old leader test could no longer be made.
            Kingdom oldKingdom = oldClan?.Kingdom;
            bool wasClanLeader = oldClan != null && oldClan.Leader == hero;
            Clan playerClan = Clan.PlayerClan;
            // False when the hero is already in the player clan; then neither the clan switch nor
            // the fief hand-over runs.
            bool switchedClan = playerClan != null && hero.Clan != playerClan;

            if (switchedClan)
            {
                // 家族首领以伴侣身份收编，其余英雄直接切换所属家族
                if (wasClanLeader)
                {
                    AddCompanionAction.Apply(playerClan, hero);
                }
                else
                {
                    hero.Clan = playerClan;
                }
            }

            // 若家族首领被征召：离开的家族若仍留有领地，会让所属王国陷入被拒绝的
            // 首领选举死循环；此时将领地交由新任首领管理。
            if (wasClanLeader && switchedClan)
            {
                HandBackFiefs(oldClan, oldKingdom, hero);
            }
        }

        private static void HandBackFiefs(Clan oldClan, Kingdom oldKingdom, Hero recruitedHero)
        {
            // A clan outside any kingdom has no ruler to receive its fiefs, so they are left as
            // they are.
            if (oldClan == null || oldKingdom == null)
            {
                return;
            }

            Hero receiver = ResolveFiefReceiver(oldKingdom, recruitedHero);
            // With no eligible receiver, the old clan keeps its fortifications.
            if (receiver == null)
            {
                return;
            }

            // 先收集旧家族直接持有的要塞类领地，再逐一变更所有者，避免遍历时修改集合
            var fortifications = new List<Settlement>();
            foreach (Settlement settlement in oldClan.Settlements)
            {
                // Only fortifications whose owner is the old clan itself are moved; villages and
                // entries owned by another clan stay put.
                if (settlement != null && settlement.IsFortification && settlement.OwnerClan == oldClan)
                {
                    fortifications.Add(settlement);
                }
            }

            foreach (Settlement fortification in fortifications)
            {
                ChangeOwnerOfSettlementAction.ApplyByDefault(receiver, fortification);
            }
        }

        private static Hero ResolveFiefReceiver(Kingdom kingdom, Hero recruitedHero)
        {
            // The ruling clan's leader is preferred, unless it is the recruited hero or is not
            // alive.
            Hero candidate = kingdom.RulingClan?.Leader;
            if (candidate != null && candidate != recruitedHero && candidate.IsAlive)
            {
                return candidate;
            }

            // Fallback: the first leader, in kingdom.Clans order, who is alive, is not the
            // recruited hero and is not in the player clan. Null means no one qualifies.
            foreach (Clan clan in kingdom.Clans)
            {
                Hero leader = clan?.Leader;
                if (leader != null && leader != recruitedHero && leader.IsAlive && leader.Clan != Clan.PlayerClan)
                {
                    return leader;
                }
            }

            return null;
        }

        /// <summary>
        /// 修正历史存档：已在主队成员名单中、却仍标记为俘虏且没有关押队伍的英雄，
        /// 加载时将其状态重置为 Active。
        /// </summary>
        internal static int HealStalePrisonerFlags()
        {
            // Returns how many heroes were reset, or 0 when there is no main party.
            TroopRoster roster = MobileParty.MainParty?.MemberRoster;
            if (roster == null)
            {
                return 0;
            }

            var healed = 0;
            foreach (TroopRosterElement element in roster.GetTroopRoster())
            {
                CharacterObject character = element.Character;
                if (character == null || !character.IsHero)
                {
                    continue;
                }

                Hero hero = character.HeroObject;
                // A hero is reset only if it is in the member roster, is not the player, is
                // flagged as a prisoner and has no party holding it as a prisoner.
                if (hero != null && hero != Hero.MainHero && hero.IsPrisoner && hero.PartyBelongedToAsPrisoner == null)
                {
                    hero.ChangeState(Hero.CharacterStates.Active);
                    healed++;
                }
            }

            return healed;
        }

        private static bool IsHeroPrisonerOfPlayer(PartyScreenLogic logic, CharacterObject character)
        {
            // Returns true for any hero character when the screen's right-side owner is the main
            // party. Prisoner status is not checked here; it comes from the callers' own checks of
            // troop type, side or rosters.
            if (logic == null || character == null || !character.IsHero)
            {
                return false;
            }

            PartyBase rightParty = logic.RightOwnerParty;
            return rightParty != null && rightParty.MobileParty != null && rightParty.MobileParty.IsMainParty;
        }

        private static int GetPrisonerCount(PartyScreenLogic logic, CharacterObject character)
        {
            // Roster index 1 is the right-hand prisoner list, the side the other patches act on. A
            // null roster counts as 0.
            TroopRoster prisoners = logic.PrisonerRosters[1];
            return prisoners != null ? prisoners.GetElementNumber(character) : 0;
        }
    }
}
