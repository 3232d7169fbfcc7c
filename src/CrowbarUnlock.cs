/*
 * Relaxes restrictions on item 2900 in two layers, and both do nothing when UnlockCrowbar is off.
 * First, CrowbarUnlock clears ForbidChange on the item's master data once the Excel data is
 * available. Second, CanGrapPatch makes LootingLevelObject.CanGrap return true whenever the
 * selected inventory item is 2900, whether or not the first layer succeeded.
 */
using System;
using System.Reflection;
using Bifrost.Cooked;
using HarmonyLib;
using Mimic.Actors;
using MelonLoader;

namespace CrowbarShop
{
    internal static class CrowbarUnlock
    {
        private static bool _applied;

        internal static void Apply()
        {
            if (_applied || !ModPreferences.UnlockCrowbar)
            {
                return;
            }

            var excel = ShopGroupInjector.GetExcelDataManager();
            if (excel == null)
            {
                return;
            }

            ItemMasterInfo master = excel.GetItemInfo(2900);
            if (master == null)
            {
                return;
            }

            // Marked done before the reflection write, so a missing field or a failed write is
            // logged once and not retried; CanGrapPatch still covers grabbing.
            _applied = true;
            try
            {
                FieldInfo field = typeof(ItemMasterInfo).GetField("ForbidChange",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field == null)
                {
                    MelonLogger.Warning("[CrowbarShop] 找不到 ItemMasterInfo.ForbidChange 字段，改用捡取补丁兜底。");
                    return;
                }

                field.SetValue(master, false);
                MelonLogger.Msg($"[CrowbarShop] 已解除撬棒 ForbidChange（当前值 {field.GetValue(master)}）");
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[CrowbarShop] 改写 ForbidChange 失败：" + ex.Message + "（使用捡取补丁兜底）");
            }
        }
    }

    [HarmonyPatch(typeof(LootingLevelObject), "CanGrap")]
    internal static class CanGrapPatch
    {
        private static bool Prefix(ProtoActor protoActor, ref bool __result)
        {
            if (!ModPreferences.UnlockCrowbar)
            {
                return true;
            }

            try
            {
                var selected = protoActor?.GetSelectedInventoryItem();
                if (selected?.MasterInfo != null && selected.MasterInfo.MasterID == 2900)
                {
                    __result = true;
                    // Returning false skips the original CanGrap and keeps the forced true; any
                    // other item, or an exception, falls through to the original.
                    return false;
                }
            }
            catch
            {
            }

            return true;
        }
    }
}
