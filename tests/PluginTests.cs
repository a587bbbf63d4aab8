/*
 * Tests the plug-in through the game's own entry points. The static constructor runs Awake once,
 * and each test builds a fresh save with one scene, two zones and a caretaker zombie in zone A.
 * Helpers make log chests and set the caretaker's order, target and pickup time; private members
 * are reached through Harmony's Traverse. Because the settings and MainGame.Instance are static,
 * the constructor resets both before every test. Tests that switch a setting off, or leave stock
 * short, check that the game's own result is kept.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

// MainGame.Instance and the settings are global, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrossZoneZombieSupply.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Captured straight after Awake, before any test constructor forces both settings on, so
        /// it holds the values Awake bound.
        /// </summary>
        private static readonly bool[] SettingsAfterAwake;
        private const string Move = "CaretakerTryMoveToNearestInventoryWithRequiredItemCountToPickUp";
        private readonly WorldZoneData zoneA = new WorldZoneData();
        private readonly WorldZoneData zoneB = new WorldZoneData();
        private readonly GameSceneData scene = new GameSceneData();
        private readonly ZombieWgoData zombie;
        private readonly Traverse caretaker;

        // The plug-in is loaded once, as BepInEx loads it: a second Awake would patch every method twice.
        static PluginTests()
        {
            typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new Plugin(), null);
            // Read here because the instance constructor below overwrites both values for every
            // test.
            SettingsAfterAwake = new[] { Plugin.Enabled.Value, Plugin.GlobalConstructionStorage.Value };
        }

        public PluginTests()
        {
            // Some tests switch a setting off, and the static entries outlive each test, so every
            // test starts with both on.
            Plugin.Enabled.Value = Plugin.GlobalConstructionStorage.Value = true;
            // A new save gives each test an empty backpack and a scene list holding only this
            // test's scene.
            MainGame.Instance = new MainGame();
            MainGame.Instance.GameSave.worldData.gameSceneDataList.Add(scene);
            // A pickup time of one second, so two PickUp(0.5f) calls finish it and one call does
            // not.
            ConstDef.All["zombie_caretaker_picking_up_time"] = new ConstDef { StringValue = "1" };
            // The zombie keeps the default position at the origin, so a chest's x value is its
            // distance from the zombie.
            zombie = new ZombieWgoData { WorldZoneData = zoneA };
            caretaker = Traverse.Create(zombie);
        }

        /// <summary>
        /// A chest is white-listed for logs unless told otherwise. A null zone leaves it in no
        /// zone's list, but it is still listed in the scene.
        /// </summary>
        private WgoData Chest(WorldZoneData zone, float x, int logs, bool white = true, bool black = false)
        {
            var chest = new WgoData { Definition = new ObjectDef { OpenInMultiInventory = true },
                Inventory = new Inventory(), Position = new Vector3(x, 0, 0), WorldZoneData = zone };
            if (white)
                chest.Definition.inventoryWhiteList.Add(ItemDef.Get("log"));
            if (black)
                chest.Definition.inventoryBlackList.Add(ItemDef.Get("log"));
            chest.Inventory.AddItemToInventory(new Item("log", logs));
            zone?.MultiInventoryWgoDatas.Add(chest);
            scene.wgoDataList.Add(chest);
            return chest;
        }

        /// <summary>
        /// Lists the same object in a second scene, so tests can check that a chest found twice is
        /// counted and listed once.
        /// </summary>
        private static void ListInAnotherScene(WgoData chest)
        {
            var other = new GameSceneData();
            other.wgoDataList.Add(chest);
            MainGame.Instance.GameSave.worldData.gameSceneDataList.Add(other);
        }

        /// <summary>
        /// A carried count of zero means the caretaker holds no item at all, not an empty one.
        /// </summary>
        private void Order(int count, int carried)
        {
            caretaker.Property("CaretakerExecutingOrder").SetValue(new DeliveryOrder { Item = new Item("log", count) });
            zombie.CaretakerPortableItem = carried == 0 ? null : new Item("log", carried);
        }

        private bool CanTake(WorldZoneData zone, int count, int carried) =>
            zone.CanDeliveryOrderBeTakenOnExecution(new DeliveryOrder { Item = new Item("log", count) }, carried);

        /// <summary>
        /// Resolves the stored target id by searching every scene; it is null when no object has
        /// that id.
        /// </summary>
        private WgoData Target => caretaker.Property("CaretakerCurrentTarget").GetValue<WgoData>();

        /// <summary>
        /// Sets the target id directly, so pickup tests do not depend on the move step.
        /// </summary>
        private void SendTo(WgoData chest) => caretaker.Field("caretakerCurrentTargetUniqueId").SetValue(chest.UniqueId);

        private void PickUp(float seconds) => caretaker.Method("CaretakerTryPickUpFromInventory", seconds).GetValue();

        private static int[] Logs(params WgoData[] chests) =>
            chests.Select(c => c.Inventory.Data.GetTotalCountInInventory("log", null, false)).ToArray();

        [Fact]
        public void Awake_BindsBothSettingsOnAndPatchesEachGameMethodOnce()
        {
            // Both settings are bound with true as their default.
            Assert.Equal(new[] { true, true }, SettingsAfterAwake);
            foreach (MethodBase method in new[] { AccessTools.Method(typeof(WgoData), "GetCraftableMultiInventory"),
                AccessTools.Method(typeof(WorldZoneData), "CanDeliveryOrderBeTakenOnExecution"),
                AccessTools.Method(typeof(ZombieWgoData), Move),
                AccessTools.Method(typeof(ZombieWgoData), "CaretakerTryPickUpFromInventory") })
            {
                Patches patches = Harmony.GetPatchInfo(method);
                // Exactly one prefix or postfix per method; a second Awake would make it two.
                Assert.Single(patches.Prefixes.Concat(patches.Postfixes));
            }
        }

        [Fact]
        public void ConstructionOutsideAZone_SeesTheBackpackAndEveryChestOnce()
        {
            WgoData a = Chest(zoneA, 1, 3);
            WgoData b = Chest(zoneB, 9, 4);
            Chest(null, 5, 4).Definition.OpenInMultiInventory = false;
            ListInAnotherScene(b);
            Inventory backpack = MainGame.Instance.GameSave.playerData.Inventory;
            var building = new WgoData();

            // The chest with OpenInMultiInventory off is left out, and b, though listed in two
            // scenes, appears once; the backpack comes first.
            Assert.Equal(new[] { backpack, a.Inventory, b.Inventory }, building.GetCraftableMultiInventory(false).inventoryList);

            // An inventory that the game already listed is not added again.
            var listed = new MultiInventory();
            listed.Add(a.Inventory);
            AccessTools.Method(typeof(GlobalConstructionInventory), "Postfix").Invoke(null, new object[] { building, false, listed });
            // New inventories are appended after the one already listed, so a stays first.
            Assert.Equal(new[] { a.Inventory, backpack, b.Inventory }, listed.inventoryList);
        }

        [Fact]
        public void ConstructionKeepsTheGamesList_WhenOffForAZoneOrForATrueFirstArgument()
        {
            WgoData a = Chest(zoneA, 1, 3);
            Chest(zoneB, 9, 4);
            var building = new WgoData();
            // With true as the argument, the building outside any zone keeps the game's empty
            // list.
            Assert.Empty(building.GetCraftableMultiInventory(true).inventoryList);
            // A building inside a zone gets only its own zone's chest, as the game gives it.
            Assert.Equal(new[] { a.Inventory }, new WgoData { WorldZoneData = zoneA }.GetCraftableMultiInventory(false).inventoryList);
            Plugin.GlobalConstructionStorage.Value = false;
            Assert.Empty(building.GetCraftableMultiInventory(false).inventoryList);
        }

        [Fact]
        public void DeliveryCheck_AcceptsAJobThatOnlyAllChestsTogetherHold()
        {
            Chest(zoneA, 1, 3);
            Chest(zoneB, 9, 4);
            // 3 + 4 = 7 logs across both zones meets the job of 7, though zone A alone holds 3.
            Assert.True(CanTake(zoneA, 7, 0));
        }

        [Fact]
        public void DeliveryCheck_CountsWhatIsStillNeededFromChestsThatAcceptTheItem()
        {
            Chest(zoneA, 1, 3);
            WgoData b = Chest(zoneB, 9, 3);
            Chest(zoneB, 9, 5, white: false);
            Chest(zoneB, 9, 5, black: true);
            // A chest listed in two scenes counts once.
            ListInAnotherScene(b);
            // Counted chests hold 3 + 3 = 6: the unlisted and the black-listed chests are skipped.
            // 6 is less than the 7 still needed.
            Assert.False(CanTake(zoneA, 7, 0));
            // With 1 carried, 7 − 1 = 6 are needed, which the 6 held meets.
            Assert.True(CanTake(zoneA, 7, 1));
            // A zone with no chests keeps the game's refusal.
            Assert.False(CanTake(new WorldZoneData(), 7, 1));
        }

        [Fact]
        public void Caretaker_IsSentToTheNearestChestOfItsOwnZone()
        {
            Chest(zoneB, 1, 9);
            WgoData near = Chest(zoneA, 2, 1);
            Chest(zoneA, 6, 2);
            Order(10, 0);
            caretaker.Method(Move).GetValue();
            // The zone B chest at x 1 is nearer, but zone A's chest at x 2 is chosen, though it
            // holds only 1 of the 10 logs.
            Assert.Same(near, Target);
        }

        [Fact]
        public void Caretaker_WithTheWholeJobCarried_NeedsNoChestThatAccepts()
        {
            WgoData empty = Chest(zoneA, 2, 0, white: false);
            Order(5, 5);
            caretaker.Method(Move).GetValue();
            // With 5 of 5 carried nothing is needed, so even a chest with no logs that does not
            // accept them is a valid target.
            Assert.Same(empty, Target);
        }

        [Fact]
        public void Pickup_TakesTheFullCountFromTheTargetFirstOnceThePickupTimeHasRun()
        {
            WgoData far = Chest(zoneA, 6, 2);
            WgoData b1 = Chest(zoneB, 9, 4);
            WgoData b2 = Chest(zoneB, 9, 4);
            WgoData target = Chest(zoneA, 2, 3);
            Order(10, 0);
            SendTo(target);

            PickUp(0.5f);
            Assert.Null(zombie.CaretakerPortableItem);
            // After half of the one-second pickup time, nothing moves.
            Assert.Equal(new[] { 2, 4, 4, 3 }, Logs(far, b1, b2, target));

            PickUp(0.5f);
            Assert.Equal(10, zombie.CaretakerPortableItem.Count);
            // 3 from the target, then 2 + 4 from far and b1, then 1 from b2 make 10, leaving b2
            // with 3.
            Assert.Equal(new[] { 0, 0, 3, 0 }, Logs(far, b1, b2, target));
            Assert.Equal(ZombieWgoData.ZombieCaretakerState.MovingToZombie, zombie.CaretakerState);
        }

        [Fact]
        public void Pickup_TopsUpAPartlyCarriedItemInPlace()
        {
            WgoData target = Chest(zoneA, 2, 9);
            Order(10, 4);
            Item carried = zombie.CaretakerPortableItem;
            SendTo(target);
            PickUp(1);
            Assert.Same(carried, zombie.CaretakerPortableItem);
            // 4 carried plus 6 taken makes 10, and 9 − 6 leaves 3 in the chest.
            Assert.Equal(10, carried.Count);
            Assert.Equal(new[] { 3 }, Logs(target));
        }

        [Fact]
        public void EnabledOff_LeavesEveryStepToTheGame()
        {
            WgoData local = Chest(zoneA, 2, 3);
            WgoData other = Chest(zoneB, 9, 9);
            Plugin.Enabled.Value = false;
            Order(10, 0);
            Assert.False(CanTake(zoneA, 10, 0));
            caretaker.Method(Move).GetValue();
            // The move step is left to the game, which sets no target here.
            Assert.Null(Target);
            SendTo(local);
            PickUp(1);
            Assert.Null(zombie.CaretakerPortableItem);
            Assert.Equal(new[] { 3, 9 }, Logs(local, other));
        }

        [Fact]
        public void StockThatFallsShort_LeavesTheCaretakerStepsToTheGame()
        {
            WgoData local = Chest(zoneA, 2, 3);
            WgoData other = Chest(zoneB, 9, 4);
            Order(8, 0);
            caretaker.Method(Move).GetValue();
            // 3 + 4 = 7 logs fall short of 8, so no target is set.
            Assert.Null(Target);

            // Enough at first, then taken from a chest while the pickup timer runs.
            Order(7, 0);
            SendTo(local);
            PickUp(0.5f);
            // Stock drops to 6, short of the 7 needed, before the timer finishes.
            other.Inventory.RemoveItemById("log", 1);
            PickUp(0.5f);
            Assert.Null(zombie.CaretakerPortableItem);
            Assert.Equal(new[] { 3, 3 }, Logs(local, other));
        }
    }
}
