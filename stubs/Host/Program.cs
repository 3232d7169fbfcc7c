// Stand-in for the host program. As MelonLoader does, it loads CrowbarShop.dll, creates the mod
// named by MelonInfo and calls it every frame; as the game does, it starts Hub with its data, loads
// the maintenance scene and lets players act, printing what came back.
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using Bifrost;
using Bifrost.Cooked;
using Bifrost.ShopGroup;
using HarmonyLib;
using MelonLoader;
using Mimic.Actors;
using UnityEngine;
using Object = UnityEngine.Object;

var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "CrowbarShop.dll"));
var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
Console.WriteLine($"== Loading {info.Name} {info.Version} by {info.Author}");
var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
mod.OnInitializeMelon();
RunFrames(10);

Console.WriteLine("== The game starts");
var crowbar = new ItemMasterInfo { MasterID = 2900, ForbidChange = true };
var lantern = new ItemMasterInfo { MasterID = 3100, ForbidChange = true };
var soda = new ItemMasterInfo { MasterID = 1001 };
var sequence = new SkillSequenceInfo { MasterID = 18006, MutableValue = -90 };
var abnormal = new AbnormalInfo
{
    ElementList = ImmutableDictionary<int, IAbnormalElementInfo>.Empty
        .Add(1, new AbnormalStatsElementInfo { MutableStatType = MutableStatType.Hp, Value = -90 })
        .Add(2, new AbnormalStatsElementInfo { MutableStatType = MutableStatType.MoveSpeed, SkillTargetEffectId = 40008 })
};
var skill = new SkillInfo { Cooltime = 1000 };
var vanillaGroup = new ShopGroup_MasterData { id = 100, item_masterid = soda.MasterID, item_price = 50 };
var excel = new ExcelDataManager(new[] { crowbar, lantern, soda },
    ImmutableDictionary<int, ShopGroup_MasterData>.Empty.Add(vanillaGroup.id, vanillaGroup))
{
    SkillSequenceInfoDict = ImmutableDictionary<int, SkillSequenceInfo>.Empty.Add(18006, sequence),
    AbnormalDict = ImmutableDictionary<int, AbnormalInfo>.Empty.Add(18006, abnormal),
    SkillInfoDict = ImmutableDictionary<int, SkillInfo>.Empty.Add(10806, skill)
};
Hub.s = new Hub(new DataManager(excel));
RunFrames(15);
Console.WriteLine($"Item 2900 ForbidChange: {crowbar.ForbidChange}");
Console.WriteLine("Shop groups: " + string.Join("; ", excel.ShopGroupDict.Values.OrderBy(g => g.id).Select(Sale)));
Console.WriteLine($"Sequence 18006: MutableValue {sequence.MutableValue}, SkillTagetEffectId {sequence.SkillTagetEffectId}, " +
                  $"abnormals [{string.Join(", ", sequence.AbnormalMasterIDs)}]");
foreach (var element in abnormal.ElementList.Values.Cast<AbnormalStatsElementInfo>())
{
    Console.WriteLine($"Abnormal 18006 element: {element.MutableStatType} {element.Value}, SkillTargetEffectId {element.SkillTargetEffectId}");
}
Console.WriteLine($"Skill 10806 Cooltime: {skill.Cooltime}");

Console.WriteLine("== The maintenance scene loads");
var scene = new GameObject("MaintenanceScene").AddComponent<MaintenanceScene>();
var machine = new GameObject("VendingMachine").AddComponent<VendingMachineLevelObject>();
machine.transform.parent = scene.transform;
machine.transform.position = new Vector3(4f, 0f, 2f);
var itemRoot = new GameObject("ItemRoot").transform;
itemRoot.parent = machine.transform;
var vanillaRoot = new GameObject("VanillaDisplay").transform;
vanillaRoot.parent = machine.transform;
Traverse.Create(machine).Field("vendingMachineItemRoot").SetValue(itemRoot);
Traverse.Create(machine).Field("vendingMachineVanillaRoot").SetValue(vanillaRoot);
Traverse.Create(machine).Field("shopGroupId").SetValue(vanillaGroup.id);
RunFrames(5);
PrintMachines();

var looting = new LootingLevelObject();
Console.WriteLine("CanGrap holding the crowbar: " + looting.CanGrap(Holding(crowbar)));
Console.WriteLine("CanGrap holding item 3100: " + looting.CanGrap(Holding(lantern)));

Console.WriteLine("== A player hits monsters");
var player = Holding(crowbar);
var otherSequence = new SkillSequenceInfo { MasterID = 20010, MutableValue = -30 };
foreach (var (name, hit) in new[] { ("mimic", sequence), ("HeavyD", sequence), ("Crawler", sequence), ("mimic", otherSequence) })
{
    var monster = new ProtoActor { MonsterData = new MonsterData { Name = name }, Hp = 300 };
    player.ActiveAttack(hit, monster, hit.MutableValue);
    Console.WriteLine($"Sequence {hit.MasterID} hits {name}: HP 300 -> {monster.Hp}");
}

Console.WriteLine("== The crowbar on display is destroyed");
foreach (var root in Machines().Select(m => Traverse.Create(m).Field<Transform>("vendingMachineItemRoot").Value))
{
    if (root.childCount > 0 && root.GetChild(0).name == "Item_2900")
    {
        Object.Destroy(root.GetChild(0).gameObject);
    }
}
PrintMachines();
RunFrames(5);
Console.WriteLine("== After the next frames");
PrintMachines();

void RunFrames(int count)
{
    for (int i = 0; i < count; i++)
    {
        Frame.Step(0.1f);
        mod.OnUpdate();
    }
}

string Sale(ShopGroup_MasterData group) => $"group {group.id} sells item {group.item_masterid} at {group.item_price}";

ProtoActor Holding(ItemMasterInfo item) => new ProtoActor { SelectedItem = new InventoryItem { MasterInfo = item } };

VendingMachineLevelObject[] Machines() => Enumerable.Range(0, scene.transform.childCount)
    .Select(i => scene.transform.GetChild(i).gameObject.GetComponent<VendingMachineLevelObject>()).ToArray();

void PrintMachines()
{
    foreach (var m in Machines())
    {
        var items = Traverse.Create(m).Field<Transform>("vendingMachineItemRoot").Value;
        var vanilla = Traverse.Create(m).Field<Transform>("vendingMachineVanillaRoot").Value;
        string shown = items.childCount > 0 ? items.GetChild(0).name : "nothing";
        Console.WriteLine($"Vending machine at {m.transform.position}: {Sale(m.SoldGroup)}; item root shows {shown}; " +
                          $"vanilla display active: {vanilla.gameObject.activeSelf}");
    }
}
