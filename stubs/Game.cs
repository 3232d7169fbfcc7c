// Stand-in for the game's own types that CrowbarShop patches and rewrites: its data tables, actors,
// hub and level objects, shaped as the mod's calls need, with the game's rules kept where the mod
// relies on them. stubs/Host fills them with data.
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Bifrost;
using Bifrost.Cooked;
using Bifrost.ShopGroup;
using Mimic.Actors;
using UnityEngine;

namespace Bifrost
{
    public class DataManager
    {
        public DataManager(ExcelDataManager excelDataManager)
        {
            ExcelDataManager = excelDataManager;
        }

        public ExcelDataManager ExcelDataManager { get; }
    }

    public class ExcelDataManager
    {
        private readonly ImmutableDictionary<int, ItemMasterInfo> _items;

        public ExcelDataManager(IEnumerable<ItemMasterInfo> items, ImmutableDictionary<int, ShopGroup_MasterData> shopGroups)
        {
            _items = items.ToImmutableDictionary(i => i.MasterID);
            ShopGroupDict = shopGroups;
        }

        public ImmutableDictionary<int, ShopGroup_MasterData> ShopGroupDict { get; private set; }
        public ImmutableDictionary<int, SkillSequenceInfo> SkillSequenceInfoDict { get; init; }
        public ImmutableDictionary<int, AbnormalInfo> AbnormalDict { get; init; }
        public ImmutableDictionary<int, SkillInfo> SkillInfoDict { get; init; }

        public ItemMasterInfo GetItemInfo(int masterId) => _items.GetValueOrDefault(masterId);
    }
}

namespace Bifrost.Cooked
{
    public class ItemMasterInfo
    {
        public int MasterID;
        public bool ForbidChange;
    }

    public class SkillSequenceInfo
    {
        public int MasterID;
        public int SkillTagetEffectId;
        public long MutableValue;
        public ImmutableList<int> AbnormalMasterIDs = ImmutableList<int>.Empty;
    }

    public enum MutableStatType
    {
        Hp,
        MoveSpeed
    }

    public interface IAbnormalElementInfo
    {
        int SkillTargetEffectId { get; }
    }

    public class AbnormalStatsElementInfo : IAbnormalElementInfo
    {
        public int SkillTargetEffectId;
        public MutableStatType MutableStatType;
        public long Value;

        int IAbnormalElementInfo.SkillTargetEffectId => SkillTargetEffectId;
    }

    public class AbnormalInfo
    {
        public ImmutableDictionary<int, IAbnormalElementInfo> ElementList = ImmutableDictionary<int, IAbnormalElementInfo>.Empty;
    }

    public class SkillInfo
    {
        public int Cooltime;
    }
}

namespace Bifrost.ShopGroup
{
    public class ShopGroup_MasterData
    {
        public int id;
        public int item_masterid;
        public int item_price;
        public List<ShopGroup_rate> ShopGroup_rateval = new List<ShopGroup_rate>();
    }

    public class ShopGroup_rate
    {
        public int item_rate;
        public int discount_ratio;
    }
}

namespace Mimic.Actors
{
    public class InventoryItem
    {
        public ItemMasterInfo MasterInfo;
    }

    public class MonsterData
    {
        public string Name;
    }

    public class ProtoActor
    {
        public InventoryItem SelectedItem;
        public MonsterData MonsterData;
        public long Hp;

        public InventoryItem GetSelectedInventoryItem() => SelectedItem;

        /// <summary>
        /// The game's hit settlement: adds the sequence's HP change, negative for damage, to the target.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActiveAttack(SkillSequenceInfo sequence, ProtoActor target, long hpChange)
        {
            target.Hp += hpChange;
        }
    }
}

public class Hub
{
    /// <summary>
    /// Null until the game has started.
    /// </summary>
    public static Hub s;

    public Hub(DataManager dataman)
    {
        this.dataman = dataman;
    }

    public static Hub Main => s;

    public DataManager dataman { get; private set; }

    public (bool, GameObject) TrySpawnItemObject(int masterId, Transform parent)
    {
        if (dataman.ExcelDataManager.GetItemInfo(masterId) == null)
        {
            return (false, null);
        }
        var item = new GameObject("Item_" + masterId);
        item.transform.parent = parent;
        item.transform.position = parent.position;
        return (true, item);
    }
}

public class LootingLevelObject
{
    /// <summary>
    /// The game's rule: nothing is picked up while the selected item forbids a change of hands.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanGrap(ProtoActor protoActor)
    {
        return protoActor.GetSelectedInventoryItem()?.MasterInfo?.ForbidChange != true;
    }
}

public class MaintenanceScene : MonoBehaviour
{
    private void Start()
    {
    }
}

public class VendingMachineLevelObject : MonoBehaviour
{
    private Transform vendingMachineItemRoot;
    private Transform vendingMachineVanillaRoot;
    private int shopGroupId;

    public ShopGroup_MasterData SoldGroup => Hub.s.dataman.ExcelDataManager.ShopGroupDict.GetValueOrDefault(shopGroupId);
}
