/*
 * Sets up the mod. On load it creates one Harmony instance and attaches HeroRecruitPatches methods
 * to four PartyScreenLogic methods; on unload it removes them; once game initialization finishes
 * it runs the stale prisoner repair. Each step catches and logs its own exceptions through
 * Debug.Print, so a failed patch or repair does not stop the game or the remaining patches.
 */
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.CampaignSystem.Party;

namespace ForceRecruitHeroes
{
    public class SubModule : MBSubModuleBase
    {
        /// <summary>
        /// The same id is used to create the Harmony instance and to unpatch, so unloading removes
        /// only the patches registered under it.
        /// </summary>
        private const string HarmonyId = "ForceRecruitHeroes";

        private Harmony _harmony;

        protected override void OnSubModuleLoad()
        {
            base.OnSubModuleLoad();

            try
            {
                // If this throws, _harmony stays null, which the null-conditional call on unload
                // allows for.
                _harmony = new Harmony(HarmonyId);
                ApplyPatches();
            }
            catch (System.Exception ex)
            {
                Log("模块初始化异常：" + ex);
            }
        }

        protected override void OnSubModuleUnloaded()
        {
            try
            {
                _harmony?.UnpatchAll(HarmonyId);
            }
            catch (System.Exception ex)
            {
                Log("卸载补丁异常：" + ex.Message);
            }

            base.OnSubModuleUnloaded();
        }

        public override void OnGameInitializationFinished(Game game)
        {
            base.OnGameInitializationFinished(game);

            try
            {
                // Runs each time game initialization finishes, and logs only when at least one
                // hero was reset.
                int healed = HeroRecruitPatches.HealStalePrisonerFlags();
                if (healed > 0)
                {
                    Log("已修正 " + healed + " 名历史存档英雄的俘虏状态。");
                }
            }
            catch (System.Exception ex)
            {
                Log("自愈历史存档状态异常：" + ex);
            }
        }

        private void ApplyPatches()
        {
            System.Type logicType = typeof(PartyScreenLogic);
            System.Type patches = typeof(HeroRecruitPatches);

            Patch(AccessTools.Method(logicType, "IsPrisonerRecruitable"),
                null,
                AccessTools.Method(patches, "IsPrisonerRecruitable_Postfix"),
                "PartyScreenLogic.IsPrisonerRecruitable");

            // The parameter list picks the overload taking a single CharacterObject, matching the
            // postfix's troop parameter.
            Patch(AccessTools.Method(logicType, "GetTroopRecruitableAmount", new System.Type[] { typeof(CharacterObject) }),
                null,
                AccessTools.Method(patches, "GetTroopRecruitableAmount_Postfix"),
                "PartyScreenLogic.GetTroopRecruitableAmount");

            // Both patches go on the same method: the prefix fills the recruitable count before
            // vanilla deducts from it, and the postfix records the command for DoneLogic.
            Patch(AccessTools.Method(logicType, "RecruitPrisoner"),
                AccessTools.Method(patches, "RecruitPrisoner_Prefix"),
                AccessTools.Method(patches, "RecruitPrisoner_RecordPostfix"),
                "PartyScreenLogic.RecruitPrisoner");

            // A recruit changes the hero's party, state, clan and fiefs only once the screen is
            // confirmed, so a cancelled screen leaves them as they were.
            Patch(AccessTools.Method(logicType, "DoneLogic"),
                null,
                AccessTools.Method(patches, "DoneLogic_Postfix"),
                "PartyScreenLogic.DoneLogic");
        }

        private void Patch(System.Reflection.MethodInfo target, System.Reflection.MethodInfo prefix, System.Reflection.MethodInfo postfix, string label)
        {
            // A method not found by name is logged and skipped, so the remaining patches are still
            // applied.
            if (target == null)
            {
                Log("未找到目标方法，已跳过（通常是游戏版本差异）：" + label);
                return;
            }

            try
            {
                // A missing prefix or postfix is passed as null, so only the supplied patch is
                // attached.
                _harmony.Patch(target,
                    prefix != null ? new HarmonyMethod(prefix) : null,
                    postfix != null ? new HarmonyMethod(postfix) : null);
                Log("已注入：" + label);
            }
            catch (System.Exception ex)
            {
                Log("注入失败 " + label + "：" + ex.Message);
            }
        }

        private static void Log(string message)
        {
            // The bracketed tag marks this mod's lines in the game's debug output.
            Debug.Print("[ForceRecruitHeroes] " + message, 0, Debug.DebugColor.White);
        }
    }
}
