/*
 * Makes a vending machine display the crowbar. A component attached to the machine hides its
 * vanilla root and spawns item 2900 under its item root. Attach reads both roots from private
 * fields of VendingMachineLevelObject by reflection. Update works on a quarter-second timer, so it
 * retries until the spawn succeeds and re-hides the vanilla root if something turns it back on.
 */
using System;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace CrowbarShop
{
    internal sealed class CrowbarDisplay : MonoBehaviour
    {
        private static readonly FieldInfo ItemRootField =
            AccessTools.Field(typeof(VendingMachineLevelObject), "vendingMachineItemRoot");

        private static readonly FieldInfo VanillaRootField =
            AccessTools.Field(typeof(VendingMachineLevelObject), "vendingMachineVanillaRoot");

        private Transform _itemRoot;
        private Transform _vanillaRoot;
        private GameObject _item;
        private float _timer;

        internal static void Attach(VendingMachineLevelObject machine)
        {
            try
            {
                // The component is added before the roots are read, so it stays attached even when
                // a lookup fails; with no item root, its Update never does anything.
                var display = machine.gameObject.AddComponent<CrowbarDisplay>();
                display._itemRoot = ItemRootField?.GetValue(machine) as Transform;
                display._vanillaRoot = VanillaRootField?.GetValue(machine) as Transform;
                if (display._itemRoot == null)
                {
                    MelonLogger.Warning("[CrowbarShop] 找不到 vendingMachineItemRoot，陈列物品可能显示不正确。");
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[CrowbarShop] 挂载陈列显示失败：" + ex.Message);
            }
        }

        private void Update()
        {
            _timer += Time.unscaledDeltaTime;
            if (_timer < 0.25f)
            {
                return;
            }
            _timer = 0f;

            if (_itemRoot == null)
            {
                return;
            }

            if (_vanillaRoot != null && _vanillaRoot.gameObject.activeSelf)
            {
                _vanillaRoot.gameObject.SetActive(false);
            }

            if (_item != null)
            {
                return;
            }

            var main = Hub.Main;
            if (main == null)
            {
                return;
            }

            try
            {
                // TrySpawnItemObject returns a pair whose second element is the spawned object; a
                // null result leaves _item null, so the next tick tries again.
                _item = main.TrySpawnItemObject(2900, _itemRoot).Item2;
                if (_item != null)
                {
                    ModPreferences.Log("[CrowbarShop] 陈列物品已生成：" + _item.name);
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[CrowbarShop] 陈列物品生成失败：" + ex.Message);
            }
        }
    }
}
