// Plain stand-in for the game, which cannot be had here: only the members that the plug-in calls or
// patches, with the plainest behaviour that lets its code run. There is no game loop, walking,
// pathfinding or saving; the host (the example or a test) builds the save by hand.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MainGame
{
    public static MainGame Instance;
    public GameSave GameSave = new GameSave();
}

public class GameSave
{
    public PlayerData playerData = new PlayerData();
    public WorldData worldData = new WorldData();
}

public class PlayerData
{
    public Inventory Inventory = new Inventory();
}

public class WorldData
{
    public List<GameSceneData> gameSceneDataList = new List<GameSceneData>();
}

public class GameSceneData
{
    public List<WgoData> wgoDataList = new List<WgoData>();
}

public class ItemDef
{
    private static readonly Dictionary<string, ItemDef> All = new Dictionary<string, ItemDef>();

    // One definition an item id, so that an item's definition is the one in a chest's lists.
    public static ItemDef Get(string id)
    {
        if (!All.TryGetValue(id, out ItemDef def))
            All[id] = def = new ItemDef();
        return def;
    }
}

public class Item
{
    public readonly string id;
    public int Count { get; set; }
    public bool IsEmpty => Count <= 0;
    public ItemDef Definition => ItemDef.Get(id);

    public Item(string id, int count)
    {
        this.id = id;
        Count = count;
    }
}

public class InventoryData
{
    public readonly List<Item> Items = new List<Item>();

    public int GetTotalCountInInventory(string id, Func<Item, bool> filter, bool flag)
    {
        // The stand-in has no use for the game's flag.
        return Items.Where(i => i.id == id && (filter == null || filter(i))).Sum(i => i.Count);
    }
}

public class Inventory
{
    public readonly InventoryData Data = new InventoryData();

    public List<Item> RemoveItemById(string id, int count)
    {
        var removed = new List<Item>();
        foreach (Item stack in Data.Items.Where(i => i.id == id).ToList())
        {
            int n = Math.Min(count, stack.Count);
            if (n <= 0)
                break;
            stack.Count -= n;
            count -= n;
            if (stack.IsEmpty)
                Data.Items.Remove(stack);
            removed.Add(new Item(id, n));
        }
        return removed;
    }

    public void AddItemToInventory(Item item)
    {
        Item stack = Data.Items.FirstOrDefault(i => i.id == item.id);
        if (stack == null)
            Data.Items.Add(new Item(item.id, item.Count));
        else
            stack.Count += item.Count;
    }
}

public class MultiInventory
{
    public readonly List<Inventory> inventoryList = new List<Inventory>();

    public void Add(Inventory inventory)
    {
        inventoryList.Add(inventory);
    }
}

public class ObjectDef
{
    public bool OpenInMultiInventory;
    public List<ItemDef> inventoryWhiteList = new List<ItemDef>();
    public List<ItemDef> inventoryBlackList = new List<ItemDef>();
}

public class WgoData
{
    private static long lastId;

    public ObjectDef Definition;
    public Inventory Inventory;
    public Vector3 Position;
    public long UniqueId = ++lastId;
    public WorldZoneData WorldZoneData;

    // Patched methods are never inlined, so that a patch is seen by every caller.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public MultiInventory GetCraftableMultiInventory(bool excludeWorkerInventory)
    {
        var multi = new MultiInventory();
        if (WorldZoneData != null)
        {
            foreach (WgoData chest in WorldZoneData.MultiInventoryWgoDatas)
                multi.Add(chest.Inventory);
        }
        return multi;
    }
}

public class WorldZoneData
{
    public List<WgoData> MultiInventoryWgoDatas = new List<WgoData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanDeliveryOrderBeTakenOnExecution(DeliveryOrder order, int currentCount)
    {
        ItemDef def = order.Item.Definition;
        int held = MultiInventoryWgoDatas
            .Where(d => d.Definition.inventoryWhiteList.Contains(def) && !d.Definition.inventoryBlackList.Contains(def))
            .Sum(d => d.Inventory.Data.GetTotalCountInInventory(order.Item.id, null, false));
        return held >= order.Item.Count - currentCount;
    }
}

public class OrderBase
{
    public Item Item;
}

public class DeliveryOrder : OrderBase
{
}

public class ConstDef
{
    // The game's constants; the host puts in those it needs.
    public static readonly Dictionary<string, ConstDef> All = new Dictionary<string, ConstDef>();
    public string StringValue;

    public static ConstDef Get(string id)
    {
        return All.TryGetValue(id, out ConstDef def) ? def : null;
    }
}

public class LazyExpression
{
    private readonly string text;

    public LazyExpression(string text)
    {
        this.text = text;
    }

    // The game's expression evaluator; the stand-in evaluates a plain number.
    public float EvaluateFloat(WgoData context)
    {
        return float.Parse(text, CultureInfo.InvariantCulture);
    }
}

public class ZombieWgoData : WgoData
{
    public enum ZombieCaretakerState
    {
        None,
        MovingToZombie
    }

    public Item CaretakerPortableItem;
    public ZombieCaretakerState CaretakerState;
    private long caretakerCurrentTargetUniqueId;
    private float caretakerPickingUpFromInventoryTime;

    private OrderBase CaretakerExecutingOrder { get; set; }

    private WgoData CaretakerCurrentTarget => MainGame.Instance.GameSave.worldData.gameSceneDataList
        .SelectMany(s => s.wgoDataList).FirstOrDefault(d => d.UniqueId == caretakerCurrentTargetUniqueId);

    // Moving and the game's own search and pickup are the game's; the stand-in does not rebuild them.
    private void CaretakerTryMoveToCurrentTarget()
    {
    }

    private void CaretakerTryMoveToZombie()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CaretakerTryMoveToNearestInventoryWithRequiredItemCountToPickUp()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CaretakerTryPickUpFromInventory(float deltaTime)
    {
    }
}
