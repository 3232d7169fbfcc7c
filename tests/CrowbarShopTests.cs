using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using Bifrost;
using Bifrost.Cooked;
using Bifrost.ShopGroup;
using HarmonyLib;
using MelonLoader;
using Mimic.Actors;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrowbarShop.Tests
{
    /// <summary>
    /// Drives the mod as the host does: one Core for the whole run, its patches applied once, with
    /// the settings, the once-only flags and the game data made anew before each test.
    /// </summary>
    public class CrowbarShopTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so the mod is kept in a static field: its
        /// Harmony patches are process-wide and are applied once, by the first constructor.
        /// </summary>
        private static Core _mod;
        private static GameObject _scene;

        private readonly ItemMasterInfo _crowbar = new ItemMasterInfo { MasterID = 2900, ForbidChange = true };
        private readonly ItemMasterInfo _lantern = new ItemMasterInfo { MasterID = 3100, ForbidChange = true };
        private readonly SkillSequenceInfo _sequence = new SkillSequenceInfo { MasterID = 18006, MutableValue = -90 };
        private readonly AbnormalStatsElementInfo _hp = new AbnormalStatsElementInfo { MutableStatType = MutableStatType.Hp, Value = -90 };
        private readonly AbnormalStatsElementInfo _effect = new AbnormalStatsElementInfo { SkillTargetEffectId = 40008 };
        private readonly SkillInfo _skill = new SkillInfo { Cooltime = 1000 };
        private readonly ExcelDataManager _excel;

        public CrowbarShopTests()
        {
            if (_mod == null)
            {
                _mod = new Core();
                _mod.OnInitializeMelon();
            }
            // Restarting the timer makes the one-second wait in OnUpdate count from the start of
            // each test.
            Traverse.Create(_mod).Field("_timer").SetValue(0f);
            // Clearing the category lets Initialize build the entries again, so values one test
            // Set do not reach the next.
            Traverse.Create(typeof(ModPreferences)).Field("_category").SetValue(null);
            ModPreferences.Initialize();
            Traverse.Create(typeof(ShopGroupInjector)).Field("_injected").SetValue(false);
            Traverse.Create(typeof(CrowbarUnlock)).Field("_applied").SetValue(false);
            Traverse.Create(typeof(CrowbarCombatTuning)).Field("_applied").SetValue(false);
            // No game is running until a test calls StartGame; OnUpdate must cope with Hub.s being
            // null.
            Hub.s = null;
            // Group 100 is the game's own group; 990001 is the id the tests expect the mod to add
            // next to it.
            var vanilla = new ShopGroup_MasterData { id = 100, item_masterid = 3100 };
            _excel = new ExcelDataManager(new[] { _crowbar, _lantern },
                ImmutableDictionary<int, ShopGroup_MasterData>.Empty.Add(100, vanilla))
            {
                SkillSequenceInfoDict = ImmutableDictionary<int, SkillSequenceInfo>.Empty.Add(18006, _sequence),
                AbnormalDict = ImmutableDictionary<int, AbnormalInfo>.Empty.Add(18006, new AbnormalInfo
                {
                    ElementList = ImmutableDictionary<int, IAbnormalElementInfo>.Empty.Add(1, _hp).Add(2, _effect)
                }),
                SkillInfoDict = ImmutableDictionary<int, SkillInfo>.Empty.Add(10806, _skill)
            };
        }

        [Fact]
        public void Load_PatchesEachHarmonyClass()
        {
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(LootingLevelObject), "CanGrap")).Prefixes);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(MaintenanceScene), "Start")).Prefixes);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(ProtoActor), "ActiveAttack")).Prefixes);
        }

        [Fact]
        public void Enabled_FalseAppliesNoPatchesAndDoesNothingPerFrame()
        {
            Set("_enabled", false);
            new Core().OnInitializeMelon();
            // Still a single prefix: a disabled Core patches nothing, so only the first Core's
            // patch remains.
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(LootingLevelObject), "CanGrap")).Prefixes);
            StartGame();
            RunFrames(20);
            Assert.False(_excel.ShopGroupDict.ContainsKey(990001));
            Assert.True(_crowbar.ForbidChange);
            Assert.Equal((-90L, 1000), (_sequence.MutableValue, _skill.Cooltime));
        }

        [Fact]
        public void OnUpdate_WaitsForHubThenAppliesOnceAfterASecond()
        {
            // Twenty frames with no Hub must not start the wait. Each frame is 0.1 s, so after
            // StartGame 5 frames (0.5 s) are too few and 11 frames (1.1 s) pass the one second.
            RunFrames(20);
            StartGame();
            RunFrames(5);
            Assert.False(_excel.ShopGroupDict.ContainsKey(990001));
            RunFrames(6);
            Assert.True(_excel.ShopGroupDict.ContainsKey(990001));
            // The price changes after injection, yet 11 more frames still leave 488: the group is
            // injected only once.
            Set("_price", 1);
            RunFrames(11);
            Assert.Equal(488, _excel.ShopGroupDict[990001].item_price);
        }

        [Fact]
        public void ShopGroup_SellsTheCrowbarAtThePrice()
        {
            StartGame();
            RunFrames(11);
            var group = _excel.ShopGroupDict[990001];
            Assert.Equal((2900, 488), (group.item_masterid, group.item_price));
            Assert.Equal(10000, Assert.Single(group.ShopGroup_rateval).item_rate);
        }

        [Fact]
        public void Unlock_ClearsForbidChangeOnTheCrowbar()
        {
            StartGame();
            RunFrames(11);
            Assert.False(_crowbar.ForbidChange);
            Assert.True(new LootingLevelObject().CanGrap(Holding(_crowbar)));
        }

        [Fact]
        public void CanGrapPatch_CoversTheCrowbarOnlyWhileUnlockIsOn()
        {
            var looting = new LootingLevelObject();
            // Both items forbid a change of hands, yet before the unlock runs, the prefix on
            // CanGrap already lets the crowbar through. Item 3100 stays blocked.
            Assert.True(looting.CanGrap(Holding(_crowbar)));
            Assert.False(looting.CanGrap(Holding(_lantern)));
            Set("_unlockCrowbar", false);
            StartGame();
            RunFrames(11);
            Assert.True(_crowbar.ForbidChange);
            Assert.False(looting.CanGrap(Holding(_crowbar)));
        }

        [Fact]
        public void CombatTuning_RewritesTheCrowbarSkillData()
        {
            StartGame();
            RunFrames(11);
            // The values the tuning writes with default settings: the hit drops from -90 to -54,
            // and the target effect becomes 40007.
            Assert.Equal((-54L, 40007), (_sequence.MutableValue, _sequence.SkillTagetEffectId));
            Assert.Equal(new[] { 20001 }, _sequence.AbnormalMasterIDs);
            // The HP element of abnormal 18006 no longer deals damage, and effect 40008 is
            // cleared, so only the sequence's own value hurts. The cooldown drops from 1000 to
            // 850.
            Assert.Equal((0, 0L), (_effect.SkillTargetEffectId, _hp.Value));
            Assert.Equal(850, _skill.Cooltime);
        }

        [Fact]
        public void CombatTuning_DoesNotAddTheStunTwice()
        {
            // The stun is already listed; the tuning must not add it again.
            _sequence.AbnormalMasterIDs = ImmutableList.Create(20001);
            StartGame();
            RunFrames(11);
            Assert.Single(_sequence.AbnormalMasterIDs);
        }

        [Fact]
        public void ActiveAttackPatch_ScalesOnlyCrowbarHitsOnNamedMonsters()
        {
            Set("_monsterDamageMultipliers", "mimic=1.5");
            // Names match without regard to case: -54 × 1.5 = -81. Crawler is not listed, and
            // sequence 20010 is not the crowbar's, so both stay at -54.
            Assert.Equal(-81, Hit(_sequence, "Mimic"));
            Assert.Equal(-54, Hit(_sequence, "Crawler"));
            Assert.Equal(-54, Hit(new SkillSequenceInfo { MasterID = 20010 }, "mimic"));
        }

        [Fact]
        public void Preferences_ClampRawValuesAndRoundEffectiveOnes()
        {
            // Raw values out of range are clamped: price -5 gives 0, multiplier 0 gives 0.01,
            // cooldown 10 gives 50, and cooldown multiplier 0 gives 0.05.
            Set("_price", -5);
            Set("_damage", 1);
            Set("_damageMultiplier", 0f);
            Set("_attackCooldownMs", 10);
            Set("_cooldownMultiplier", 0f);
            Assert.Equal((0, 0.01f, 50, 0.05f), (ModPreferences.Price, ModPreferences.DamageMultiplier,
                ModPreferences.AttackCooldownMs, ModPreferences.CooldownMultiplier));
            // Effective values: 1 × 0.01 rounds to no less than 1 damage, and 50 × 0.05 = 2.5 ms
            // is raised back to 50.
            Assert.Equal((1, 50), (ModPreferences.EffectiveDamage, ModPreferences.EffectiveCooldownMs));
            Set("_damage", -7);
            Set("_damageMultiplier", 1000f);
            Set("_attackCooldownMs", 850);
            Set("_cooldownMultiplier", 1.5f);
            // Damage -7 is clamped to 1 and multiplier 1000 to 100, so the effective damage is 1 ×
            // 100 = 100. The cooldown is 850 × 1.5 = 1275.
            Assert.Equal((1, 100f, 100, 1275), (ModPreferences.Damage, ModPreferences.DamageMultiplier,
                ModPreferences.EffectiveDamage, ModPreferences.EffectiveCooldownMs));
        }

        [Fact]
        public void MonsterMultipliers_IgnoreCaseSkipMalformedPiecesAndClamp()
        {
            // "broken" has no '=', "lots" is no number and "0.5=2" has two '=', so these pieces
            // are skipped. "MIMIC = 1.5" is trimmed and kept, -3 is clamped to 0 and 500 to 100.
            // An unlisted name gives 1.
            Set("_monsterDamageMultipliers", "broken; Mimic=lots; MIMIC = 1.5; HeavyD=0.5=2; heavyd=-3; Giant=500");
            Assert.Equal(1.5f, ModPreferences.GetMonsterDamageMultiplier("mimic"));
            Assert.Equal(0f, ModPreferences.GetMonsterDamageMultiplier("HeavyD"));
            Assert.Equal(100f, ModPreferences.GetMonsterDamageMultiplier("Giant"));
            Assert.Equal(1f, ModPreferences.GetMonsterDamageMultiplier("Stranger"));
        }

        [Fact]
        public void Spawner_PlacesASecondMachineSellingTheCrowbar()
        {
            StartGame();
            var anchor = LoadScene(withMachine: true);
            var machines = Machines();
            Assert.Equal(2, machines.Length);
            Assert.Equal(100, anchor.SoldGroup.id);
            Assert.Equal((990001, 2900), (machines[1].SoldGroup.id, machines[1].SoldGroup.item_masterid));
            // The anchor stands at x = 4, so the new machine is placed 1.5 further along.
            Assert.Equal(5.5f, machines[1].transform.position.x);
        }

        [Fact]
        public void Spawner_ReplacesTheAnchorOrWarnsWithoutOne()
        {
            StartGame();
            Set("_placement", "ReplaceExisting");
            var anchor = LoadScene(withMachine: true);
            // ReplaceExisting adds no machine; the anchor itself switches to group 990001.
            Assert.Same(anchor, Assert.Single(Machines()));
            Assert.Equal(990001, anchor.SoldGroup.id);

            // The logger writes to the console, so the console is captured to check that a missing
            // anchor is only a warning.
            var log = new StringWriter();
            var console = Console.Out;
            Console.SetOut(log);
            LoadScene(withMachine: false);
            Console.SetOut(console);
            Assert.Contains("[WARNING] [CrowbarShop]", log.ToString());
            Assert.DoesNotContain("[ERROR]", log.ToString());
        }

        [Fact]
        public void Display_ShowsTheCrowbarAndSpawnsItAgain()
        {
            StartGame();
            LoadScene(withMachine: true);
            // A few frames let the display put the crowbar under the item root and hide the game's
            // own display.
            RunFrames(3);
            var machine = Machines()[1];
            var items = Traverse.Create(machine).Field<Transform>("vendingMachineItemRoot").Value;
            Assert.Equal("Item_2900", items.GetChild(0).name);
            Assert.False(Traverse.Create(machine).Field<Transform>("vendingMachineVanillaRoot").Value.gameObject.activeSelf);
            // Destroy in the stub detaches the child at once, so the count reads 0 before any
            // frame runs. Within 3 frames the display spawns the crowbar again.
            Object.Destroy(items.GetChild(0).gameObject);
            Assert.Equal(0, items.childCount);
            RunFrames(3);
            Assert.Equal("Item_2900", items.GetChild(0).name);
        }

        private void StartGame() => Hub.s = new Hub(new DataManager(_excel));

        private static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Frame.Step(0.1f);
                _mod.OnUpdate();
            }
        }

        /// <summary>
        /// Writes the entry's value in place, bypassing the preferences file, so a change takes
        /// effect on the next read.
        /// </summary>
        private static void Set<T>(string field, T value) =>
            Traverse.Create(typeof(ModPreferences)).Field<MelonPreferences_Entry<T>>(field).Value.Value = value;

        private static ProtoActor Holding(ItemMasterInfo item) =>
            new ProtoActor { SelectedItem = new InventoryItem { MasterInfo = item } };

        private static long Hit(SkillSequenceInfo sequence, string monster)
        {
            var target = new ProtoActor { MonsterData = new MonsterData { Name = monster } };
            // The target starts at 0 HP, so its HP afterwards equals the change applied, whatever
            // the sequence's own MutableValue.
            new ProtoActor().ActiveAttack(sequence, target, -54);
            return target.Hp;
        }

        private static VendingMachineLevelObject LoadScene(bool withMachine)
        {
            // The previous scene goes first, so only this scene's machines are seen. On the first
            // call _scene is null and Destroy returns.
            Object.Destroy(_scene);
            _scene = new GameObject("MaintenanceScene");
            _scene.AddComponent<MaintenanceScene>();
            VendingMachineLevelObject machine = null;
            if (withMachine)
            {
                machine = new GameObject("VendingMachine").AddComponent<VendingMachineLevelObject>();
                machine.transform.parent = _scene.transform;
                machine.transform.position = new Vector3(4f, 0f, 0f);
                foreach (string root in new[] { "vendingMachineItemRoot", "vendingMachineVanillaRoot" })
                {
                    var child = new GameObject(root).transform;
                    child.parent = machine.transform;
                    Traverse.Create(machine).Field(root).SetValue(child);
                }
                Traverse.Create(machine).Field("shopGroupId").SetValue(100);
            }
            // One frame runs MaintenanceScene.Start, where the patched prefix places or replaces
            // the machine.
            RunFrames(1);
            return machine;
        }

        /// <summary>
        /// Machines are listed in child order: the anchor first, then any machine the mod added.
        /// </summary>
        private static VendingMachineLevelObject[] Machines() => Enumerable.Range(0, _scene.transform.childCount)
            .Select(i => _scene.transform.GetChild(i).gameObject.GetComponent<VendingMachineLevelObject>()).ToArray();
    }
}
