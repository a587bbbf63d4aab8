using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CrossZoneZombieSupply
{
    /// <summary>
    /// Lets a caretaker zombie pull construction material from chests in other world
    /// zones. A request where each individual chest only holds part of the sum is
    /// completed by drawing from several chests. Also lets construction outside a work
    /// zone draw from every saved-scene chest and the player backpack.
    /// </summary>
    [BepInPlugin("quatavo.gk2.cross-zone-zombie-supply", "Cross Zone Zombie Supply", "1.1.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> GlobalConstructionStorage;

        private void Awake()
        {
            Enabled = Config.Bind("General", "Enabled", true,
                "Allow caretaker zombies to supply from chests in every world zone.");
            GlobalConstructionStorage = Config.Bind("General", "GlobalConstructionStorage", true,
                "Allow construction outside work zones to use materials from all saved-scene chests and the player backpack.");
            new Harmony("quatavo.gk2.cross-zone-zombie-supply").PatchAll();
            Logger.LogInfo("Cross Zone Zombie Supply loaded");
        }
    }

    [HarmonyPatch(typeof(WgoData), nameof(WgoData.GetCraftableMultiInventory))]
    internal static class GlobalConstructionInventory
    {
        private static void Postfix(WgoData __instance, bool __0, ref MultiInventory __result)
        {
            // Only adds to an existing result for non-zone construction; a true first argument or
            // a zone-bound object keeps the game's own inventory list.
            if (!Plugin.GlobalConstructionStorage.Value || __0 || __result == null || __instance.WorldZoneData != null)
                return;

            // The set starts with the inventories the game already chose, so the backpack or a
            // chest that is already listed is never added twice.
            var added = new HashSet<Inventory>(__result.inventoryList);
            MainGame game = MainGame.Instance;
            Inventory player = (game == null || game.GameSave == null || game.GameSave.playerData == null)
                ? null : game.GameSave.playerData.Inventory;
            if (player != null && added.Add(player))
                __result.Add(player);
            foreach (WgoData chest in Supply.AllChests())
            {
                Inventory inventory = chest.Inventory;
                if (added.Add(inventory))
                    __result.Add(inventory);
            }
        }
    }

    /// <summary>Every storage container in the current save that opens in the multi-inventory.</summary>
    internal static class Supply
    {
        internal static IEnumerable<WgoData> AllChests()
        {
            MainGame game = MainGame.Instance;
            if (game == null || game.GameSave == null || game.GameSave.worldData == null)
                yield break;

            // A WgoData listed in more than one scene is yielded once, so totals in HasEnough and
            // the source list never count the same chest twice.
            var seen = new HashSet<WgoData>();
            foreach (GameSceneData scene in game.GameSave.worldData.gameSceneDataList)
            {
                if (scene == null || scene.wgoDataList == null)
                    continue;
                foreach (WgoData d in scene.wgoDataList)
                {
                    // Only containers that open in the multi-inventory and have an inventory count
                    // as supply; anything else in a scene is skipped.
                    if (d == null || d.Definition == null || !d.Definition.OpenInMultiInventory
                        || d.Inventory == null || !seen.Add(d))
                        continue;
                    yield return d;
                }
            }
        }

        /// <summary>True when the chest's white list holds the item and its black list does not.</summary>
        internal static bool Accepts(WgoData chest, Item item)
        {
            if (chest == null || chest.Inventory == null || chest.Definition == null || item == null)
                return false;
            ItemDef def = item.Definition;
            return def != null && chest.Definition.inventoryWhiteList.Contains(def)
                && !chest.Definition.inventoryBlackList.Contains(def);
        }

        internal static int Count(WgoData chest, Item item)
        {
            return chest.Inventory.Data.GetTotalCountInInventory(item.id, null, false);
        }

        /// <summary>True if the chests, between them, hold what the job still needs (alreadyCarried already deducted).</summary>
        internal static bool HasEnough(Item item, int alreadyCarried)
        {
            if (item == null)
                return false;
            // alreadyCarried is deducted first: a job for 10 with 4 carried needs 6, and a
            // caretaker already carrying the full count needs nothing.
            int needed = item.Count - alreadyCarried;
            if (needed <= 0)
                return true;
            foreach (WgoData chest in AllChests())
            {
                if (!Accepts(chest, item))
                    continue;
                // Stock is summed across accepting chests and the loop stops as soon as the
                // running need reaches zero, so not every chest is read.
                needed -= Count(chest, item);
                if (needed <= 0)
                    return true;
            }
            return false;
        }

        internal static WgoData NearestLocalChest(ZombieWgoData zombie)
        {
            if (zombie.WorldZoneData == null)
                return null;
            WgoData best = null;
            // Starts at float.MaxValue so the first valid chest always wins; a zone with no usable
            // chest returns null.
            float bestDistance = float.MaxValue;
            foreach (WgoData d in zombie.WorldZoneData.MultiInventoryWgoDatas)
            {
                if (d == null || d.Inventory == null)
                    continue;
                float distance = Vector3.Distance(zombie.Position, d.Position);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = d;
                }
            }
            return best;
        }

        /// <summary>
        /// The chests that may be drawn from, in order: the chest the zombie has gone to
        /// first, then the rest of the save. A chest without stock is left out.
        /// </summary>
        internal static List<WgoData> Sources(Item item, WgoData localTarget)
        {
            List<WgoData> sources = new List<WgoData>();
            // The chest the caretaker has walked to comes first, so its stock is used before
            // reaching into other zones.
            if (Accepts(localTarget, item) && Count(localTarget, item) > 0)
                sources.Add(localTarget);
            foreach (WgoData chest in AllChests())
            {
                // The local target is excluded here because it was already placed first.
                if (chest != localTarget && Accepts(chest, item) && Count(chest, item) > 0)
                    sources.Add(chest);
            }
            return sources;
        }
    }

    /// <summary>
    /// Counts the chests together when deciding whether a delivery job is feasible, so
    /// that a job the game refused is accepted when all chests between them hold enough.
    /// </summary>
    [HarmonyPatch(typeof(WorldZoneData), nameof(WorldZoneData.CanDeliveryOrderBeTakenOnExecution))]
    internal static class GlobalOrderCheck
    {
        private static void Postfix(WorldZoneData __instance, DeliveryOrder __0, int __1, ref bool __result)
        {
            // Only a refusal is reconsidered; a job the game already allowed is never turned into
            // a refusal.
            if (__result || !Plugin.Enabled.Value || __0 == null || __0.Item == null)
                return;
            // A zone with no multi-inventory chests keeps the refusal, so zones without storage
            // don't accept jobs.
            if (__instance.MultiInventoryWgoDatas == null || __instance.MultiInventoryWgoDatas.Count == 0)
                return;
            __result = Supply.HasEnough(__0.Item, __1);
        }
    }

    /// <summary>
    /// When the chests together hold enough for a delivery job, sends the caretaker to the
    /// nearest chest of its own zone instead of searching for one holding the whole count.
    /// </summary>
    [HarmonyPatch(typeof(ZombieWgoData), "CaretakerTryMoveToNearestInventoryWithRequiredItemCountToPickUp")]
    internal static class ChooseLocalChest
    {
        private static bool Prefix(ZombieWgoData __instance)
        {
            if (!Plugin.Enabled.Value)
                return true;

            OrderBase order = Traverse.Create(__instance).Property("CaretakerExecutingOrder").GetValue<OrderBase>();
            if (!(order is DeliveryOrder) || order.Item == null)
                return true;

            Item carried = __instance.CaretakerPortableItem;
            int alreadyCarried = carried == null || carried.IsEmpty ? 0 : carried.Count;
            // If even all chests together fall short, the game's own search runs unchanged.
            if (!Supply.HasEnough(order.Item, alreadyCarried))
                return true;

            WgoData nearest = Supply.NearestLocalChest(__instance);
            // Without a chest in the caretaker's own zone there is nowhere local to walk to, so
            // the game's search decides.
            if (nearest == null)
                return true;

            // The target id is set before the move call, which moves the caretaker to the current
            // target.
            Traverse.Create(__instance).Field("caretakerCurrentTargetUniqueId").SetValue(nearest.UniqueId);
            Traverse.Create(__instance).Method("CaretakerTryMoveToCurrentTarget").GetValue();
            return false;
        }
    }

    /// <summary>
    /// Withdraws from the targeted chest first, then from the other chests, for the part
    /// it cannot cover.
    /// </summary>
    [HarmonyPatch(typeof(ZombieWgoData), "CaretakerTryPickUpFromInventory")]
    internal static class TakeAcrossZones
    {
        private static readonly FieldInfo PickupTime =
            AccessTools.Field(typeof(ZombieWgoData), "caretakerPickingUpFromInventoryTime");

        private static bool Prefix(ZombieWgoData __instance, float __0)
        {
            if (!Plugin.Enabled.Value)
                return true;

            OrderBase order = Traverse.Create(__instance).Property("CaretakerExecutingOrder").GetValue<OrderBase>();
            if (!(order is DeliveryOrder) || order.Item == null)
                return true;

            Item carried = __instance.CaretakerPortableItem;
            int alreadyCarried = carried == null || carried.IsEmpty ? 0 : carried.Count;
            int needed = order.Item.Count - alreadyCarried;
            // This check runs before the timer is advanced, so a job that cannot be filled leaves
            // the pickup timer to the game's method.
            if (needed <= 0 || !Supply.HasEnough(order.Item, alreadyCarried))
                return true;

            WgoData target = Traverse.Create(__instance).Property("CaretakerCurrentTarget").GetValue<WgoData>();
            if (target == null)
                return true;

            List<WgoData> sources = Supply.Sources(order.Item, target);

            // Pickup time builds up across calls by the elapsed time in the first argument; the
            // withdrawal happens only once it reaches the configured duration.
            float pickupTime = (float)PickupTime.GetValue(__instance) + __0;
            PickupTime.SetValue(__instance, pickupTime);
            float required = new LazyExpression(
                ConstDef.Get("zombie_caretaker_picking_up_time").StringValue).EvaluateFloat(__instance);
            if (pickupTime < required)
                return false; // still picking up
            // The timer is reset before the stock is checked again, so each pickup attempt waits
            // the full duration.
            PickupTime.SetValue(__instance, 0f);

            // Stock is checked again because chests can change while the pickup timer runs.
            if (!Supply.HasEnough(order.Item, alreadyCarried))
                return true; // taken elsewhere in the meantime, let the base method deal with it

            // Remove as we go and remember what was taken, so it can be put back if the sum falls short.
            int remainder = needed;
            var taken = new List<Tuple<Inventory, List<Item>>>();
            foreach (WgoData chest in sources)
            {
                // Never asks a chest for more than it holds or more than is still missing: with 7
                // missing and a chest holding 5, 5 are requested and 2 remain.
                int wanted = Math.Min(remainder, Supply.Count(chest, order.Item));
                if (wanted <= 0)
                    continue;
                List<Item> removed = chest.Inventory.RemoveItemById(order.Item.id, wanted);
                // Every removal is recorded, even a null result, so the put-back step sees every
                // chest in order.
                taken.Add(Tuple.Create(chest.Inventory, removed));
                if (removed != null)
                {
                    foreach (Item i in removed)
                        remainder -= i.Count;
                }
                if (remainder <= 0)
                    break;
            }

            // Any shortfall puts every removed item back and hands over to the game's method, so a
            // partial pickup is never kept.
            if (remainder != 0)
            {
                // Put back what was taken.
                foreach (Tuple<Inventory, List<Item>> entry in taken)
                {
                    if (entry.Item2 == null)
                        continue;
                    foreach (Item i in entry.Item2)
                        entry.Item1.AddItemToInventory(i);
                }
                return true;
            }

            if (alreadyCarried == 0)
                __instance.CaretakerPortableItem = new Item(order.Item.id, needed);
            else
            {
                // An existing carried item is topped up in place so its count becomes the order's
                // full count.
                carried.Count += needed;
                __instance.CaretakerPortableItem = carried;
            }
            // The state is set before moving so the caretaker heads back carrying the full amount.
            __instance.CaretakerState = ZombieWgoData.ZombieCaretakerState.MovingToZombie;
            Traverse.Create(__instance).Method("CaretakerTryMoveToZombie").GetValue();
            return false;
        }
    }
}
