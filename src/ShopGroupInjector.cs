/*
 * Adds a shop group for item 2900 to the game's Excel data and gives other classes access to that
 * data. EnsureInjected builds the group, copies the table with the new entry added, and writes it
 * back through the table's setter by reflection. It flags success only after the write, so a
 * failure is retried on the next call. GetExcelDataManager reaches the data through Hub.s and
 * returns null until it is available, which callers treat as not ready yet.
 */
using System;
using System.Collections.Immutable;
using System.Reflection;
using Bifrost;
using Bifrost.Cooked;
using Bifrost.ShopGroup;
using HarmonyLib;
using MelonLoader;

namespace CrowbarShop
{
    internal static class ShopGroupInjector
    {
        private static bool _injected;

        internal static bool EnsureInjected()
        {
            if (_injected)
            {
                return true;
            }

            var excel = GetExcelDataManager();
            if (excel == null)
            {
                return false;
            }

            try
            {
                int groupId = 990001;
                // Price is read once here, so changing Price after a successful injection does not
                // update the group.
                var shopGroup = new ShopGroup_MasterData
                {
                    id = groupId,
                    item_masterid = 2900,
                    item_price = ModPreferences.Price
                };
                shopGroup.ShopGroup_rateval.Add(new ShopGroup_rate
                {
                    item_rate = 10000,
                    discount_ratio = 0
                });

                // SetItem returns a new immutable dictionary with id 990001 added or replaced and
                // leaves the original untouched. That is why the result has to be written back
                // through the setter below.
                ImmutableDictionary<int, ShopGroup_MasterData> groups =
                    excel.ShopGroupDict.SetItem(groupId, shopGroup);

                MethodInfo setter = typeof(ExcelDataManager)
                    .GetProperty("ShopGroupDict", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    ?.GetSetMethod(nonPublic: true);
                if (setter == null)
                {
                    MelonLogger.Error("[CrowbarShop] ExcelDataManager.ShopGroupDict 不可写，无法注入商店组。");
                    return false;
                }

                setter.Invoke(excel, new object[] { groups });
                _injected = true;
                MelonLogger.Msg(
                    $"[CrowbarShop] 商店组 {groupId}：物品 2900，价格 {ModPreferences.Price}");
                return true;
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"[CrowbarShop] 注入商店组失败：{ex}");
                return false;
            }
        }

        internal static ExcelDataManager GetExcelDataManager()
        {
            var main = Hub.s;
            if (main == null)
            {
                return null;
            }

            object dataman = null;
            try
            {
                // Tries the dataman property first and falls back to its backing field; an
                // exception from either lookup is swallowed and leaves dataman null.
                dataman = AccessTools.Property(typeof(Hub), "dataman")?.GetValue(main);
            }
            catch { }

            if (dataman == null)
            {
                try
                {
                    dataman = AccessTools.Field(typeof(Hub), "<dataman>k__BackingField")?.GetValue(main);
                }
                catch { }
            }

            return (dataman as DataManager)?.ExcelDataManager;
        }
    }
}
