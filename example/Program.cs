// Does the host's part and no more: builds a small save through the stand-ins, loads the plug-in
// as BepInEx does, then calls the game's patched methods in the game's order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CrossZoneZombieSupply;
using HarmonyLib;
using UnityEngine;

MainGame.Instance = new MainGame();
var sceneA = new GameSceneData();
var sceneB = new GameSceneData();
MainGame.Instance.GameSave.worldData.gameSceneDataList.AddRange(new[] { sceneA, sceneB });
var zoneA = new WorldZoneData();
var zoneB = new WorldZoneData();
var chests = new Dictionary<WgoData, string>();

// Ten logs are split so that no chest holds ten and zone A's chests hold five.
void AddChest(string name, WorldZoneData zone, GameSceneData scene, float x, int logs)
{
    var chest = new WgoData { Definition = new ObjectDef { OpenInMultiInventory = true }, Inventory = new Inventory(),
        Position = new Vector3(x, 0, 0), WorldZoneData = zone };
    chest.Definition.inventoryWhiteList.Add(ItemDef.Get("log"));
    chest.Inventory.AddItemToInventory(new Item("log", logs));
    zone.MultiInventoryWgoDatas.Add(chest);
    scene.wgoDataList.Add(chest);
    chests[chest] = name;
}
AddChest("A1", zoneA, sceneA, 6, 2);
AddChest("A2", zoneA, sceneA, 2, 3);
AddChest("B1", zoneB, sceneB, 40, 4);
AddChest("B2", zoneB, sceneB, 45, 4);

var zombie = new ZombieWgoData { WorldZoneData = zoneA };
var order = new DeliveryOrder { Item = new Item("log", 10) };
var caretaker = Traverse.Create(zombie);
caretaker.Property("CaretakerExecutingOrder").SetValue(order);
var building = new WgoData();
sceneA.wgoDataList.AddRange(new[] { zombie, building });
ConstDef.All["zombie_caretaker_picking_up_time"] = new ConstDef { StringValue = "1.5" };

// BepInEx creates the plug-in; Unity calls its Awake by name.
typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new Plugin(), null);

int Logs(WgoData chest) => chest.Inventory.Data.GetTotalCountInInventory("log", null, false);
int carried = zombie.CaretakerPortableItem == null ? 0 : zombie.CaretakerPortableItem.Count;
Console.WriteLine($"Job for {order.Item.Count} logs, zone A's chests hold {zoneA.MultiInventoryWgoDatas.Sum(Logs)}: "
    + $"zone A takes it: {zoneA.CanDeliveryOrderBeTakenOnExecution(order, carried)}");
caretaker.Method("CaretakerTryMoveToNearestInventoryWithRequiredItemCountToPickUp").GetValue();
Console.WriteLine($"Caretaker sent to chest {chests[caretaker.Property("CaretakerCurrentTarget").GetValue<WgoData>()]}");
for (float time = 0; time < 1.5f; time += 0.5f)
    caretaker.Method("CaretakerTryPickUpFromInventory", 0.5f).GetValue();
Console.WriteLine($"Caretaker carries {zombie.CaretakerPortableItem?.Count ?? 0} logs, state {zombie.CaretakerState}");
foreach (var chest in chests)
    Console.WriteLine($"Chest {chest.Value} holds {Logs(chest.Key)} logs");
Console.WriteLine($"The building outside any zone sees {building.GetCraftableMultiInventory(false).inventoryList.Count} inventories");
