/*
 * Bootstraps the mod. It loads preferences and applies Harmony patches only when Enabled is true
 * at load time. It then keeps retrying three one-time data edits: ShopGroupInjector, CrowbarUnlock
 * and CrowbarCombatTuning. These edits need Hub.s and its Excel data, so OnUpdate calls them once
 * per second, and each one guards itself with its own flag. The MaintenanceScene.Start prefix runs
 * the same three edits before spawning the vending machine.
 */
using System;
using System.Linq;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(CrowbarShop.Core), "CrowbarShop", "1.0.0", "CrowbarShop")]

namespace CrowbarShop
{
    public sealed class Core : MelonMod
    {
        private float _timer;

        public override void OnInitializeMelon()
        {
            // Must run before any ModPreferences property is read, because those properties throw
            // until their entries exist.
            ModPreferences.Initialize();
            if (ModPreferences.Enabled)
            {
                ApplyPatches();
            }
            MelonLogger.Msg("[CrowbarShop] loaded");
        }

        private void ApplyPatches()
        {
            int count = 0;
            // Patches class by class, so a class that fails is logged and skipped while the rest
            // still apply; count tallies classes, not methods.
            foreach (var type in typeof(Core).Assembly.GetTypes())
            {
                if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Any())
                {
                    try
                    {
                        HarmonyInstance.PatchAll(type);
                        count++;
                    }
                    catch (Exception ex)
                    {
                        MelonLogger.Error($"[CrowbarShop] 补丁 {type.Name} 应用失败：{ex}");
                    }
                }
            }

            MelonLogger.Msg($"[CrowbarShop] Harmony 补丁：{count} 个类，{HarmonyInstance.GetPatchedMethods().Count()} 个方法。");
        }

        public override void OnUpdate()
        {
            if (!ModPreferences.Enabled || Hub.s == null)
            {
                return;
            }

            // Unscaled time keeps the one-second cadence even when the game's time scale is slowed
            // or zero.
            _timer += Time.unscaledDeltaTime;
            if (_timer < 1f)
            {
                return;
            }

            _timer = 0f;
            ShopGroupInjector.EnsureInjected();
            CrowbarUnlock.Apply();
            CrowbarCombatTuning.Apply();
        }
    }

    [HarmonyPatch(typeof(MaintenanceScene), "Start")]
    internal static class MaintenanceSceneStartPatch
    {
        /// <summary>
        /// Runs before MaintenanceScene.Start, so the data edits are in place before the machine
        /// spawns even if OnUpdate's timer has not fired yet; an exception is logged and Start
        /// still runs.
        /// </summary>
        private static void Prefix(MaintenanceScene __instance)
        {
            try
            {
                ShopGroupInjector.EnsureInjected();
                CrowbarUnlock.Apply();
                CrowbarCombatTuning.Apply();
                VendingMachineSpawner.Spawn(__instance);
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"[CrowbarShop] 放置撬棒售货机失败：{ex}");
            }
        }
    }
}
