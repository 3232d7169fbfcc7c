/*
 * Finds a vending machine to anchor on, uses it or a clone of it depending on the Placement
 * preference, then writes the shop group into a private field by reflection before attaching the
 * crowbar display and logging.
 */
using System;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CrowbarShop
{
    /// <summary>
    /// Places the crowbar machine in the maintenance scene, using an existing vending machine as
    /// the anchor: a clone beside it, or the anchor itself with ReplaceExisting.
    /// </summary>
    internal static class VendingMachineSpawner
    {
        /// <summary>
        /// Looked up once; the private field name must match VendingMachineLevelObject's.
        /// </summary>
        private static readonly FieldInfo ShopGroupField =
            AccessTools.Field(typeof(VendingMachineLevelObject), "shopGroupId");

        /// <summary>
        /// Applied in world space, e.g. anchor at (4, 0, 2) puts the clone at (5.5, 0, 2).
        /// </summary>
        private static readonly Vector3 Offset = new Vector3(1.5f, 0f, 0f);

        internal static void Spawn(MaintenanceScene scene)
        {
            // Only the first machine found serves as anchor.
            var anchor = Object.FindObjectOfType<VendingMachineLevelObject>();
            if (anchor == null)
            {
                MelonLogger.Warning("[CrowbarShop] 场景中找不到售货机，无法放置撬棒售货机。");
                return;
            }

            // Any other value, in any letter case or null, leads to cloning.
            bool replace = string.Equals(ModPreferences.Placement, "ReplaceExisting", StringComparison.OrdinalIgnoreCase);
            var machine = anchor;
            if (!replace)
            {
                // Keeping the anchor's parent puts the clone in the same hierarchy.
                machine = Object.Instantiate(anchor, anchor.transform.parent);
                machine.transform.position = anchor.transform.position + Offset;
            }

            // In replace mode this rewrites the anchor's own shop group.
            ShopGroupField.SetValue(machine, 990001);
            CrowbarDisplay.Attach(machine);
            ModPreferences.Log($"[CrowbarShop] 撬棒售货机已{(replace ? "替换" : "放置")}：位置 {machine.transform.position}，商店组 990001");
        }
    }
}
