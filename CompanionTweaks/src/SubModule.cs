/*
 * Game entry point. On load it installs a Harmony postfix on the Clan companion-limit getter and
 * registers this assembly's UIExtenderEx prefab patches and mixins; on unload it undoes both. Each
 * step catches and logs its own exceptions, so one failing does not stop the other or abort module
 * loading. The two fields hold the handles that the unload path needs.
 */
using System;
using System.Reflection;
using Bannerlord.UIExtenderEx;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace CompanionTweaks
{
    /// <summary>
    /// Module entry point: patches the standard clan companion limit (+15) via Harmony
    /// and registers the UIExtenderEx extension that adds the two per-row promotion buttons.
    /// </summary>
    public class SubModule : MBSubModuleBase
    {
        private const string HarmonyId = "CompanionTweaks";
        private const string ExtenderId = "CompanionTweaks";

        private Harmony _harmony;
        private UIExtender _extender;

        protected override void OnSubModuleLoad()
        {
            base.OnSubModuleLoad();
            ApplyHarmonyPatches();
            ApplyUIExtensions();
        }

        protected override void OnSubModuleUnloaded()
        {
            // Null-conditional calls cover a handle whose creation failed; catching here lets base
            // unloading still run.
            try { _harmony?.UnpatchAll(HarmonyId); } catch (Exception e) { Log("卸载 Harmony 补丁异常：" + e.Message); }
            try { _extender?.Deregister(); } catch (Exception e) { Log("注销 UIExtenderEx 异常：" + e.Message); }
            base.OnSubModuleUnloaded();
        }

        private void ApplyHarmonyPatches()
        {
            try
            {
                _harmony = new Harmony(HarmonyId);

                // Harmony finds the property through its compiled accessor name; null means the
                // property is absent, so the cap stays unchanged.
                MethodInfo limitGetter = AccessTools.Method(typeof(Clan), "get_CompanionLimit");
                if (limitGetter == null)
                {
                    Log("未找到 Clan.CompanionLimit，已跳过同伴上限扩展（通常是游戏版本差异）。");
                    return;
                }

                // The postfix adds Bonus only for the player's clan, e.g. a base limit of 5
                // becomes 20.
                _harmony.Patch(limitGetter, postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(CompanionLimitPatch), nameof(CompanionLimitPatch.Postfix))));
                Log("已注入：Clan.CompanionLimit（同伴上限 +" + CompanionLimitPatch.Bonus + "）");
            }
            catch (Exception e)
            {
                Log("注入同伴上限补丁失败：" + e);
            }
        }

        private void ApplyUIExtensions()
        {
            try
            {
                _extender = UIExtender.Create(ExtenderId);
                // Register scans the assembly for the extension and mixin types, and Enable then
                // applies them, so the order matters.
                _extender.Register(typeof(SubModule).Assembly);
                _extender.Enable();
                Log("已启用界面扩展：家族面板成员行按钮");
            }
            catch (Exception e)
            {
                // Hard dependency: without UIExtenderEx the promotion UI cannot work.
                Log("启用界面扩展失败：" + e);
            }
        }

        internal static void Log(string message)
        {
            Debug.Print("[CompanionTweaks] " + message);
        }
    }
}
