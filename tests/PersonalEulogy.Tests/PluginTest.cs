/*
 * Base for the plugin tests. The constructor captures Console output in a StringWriter, read
 * through Log, and resets Host; Dispose resets Host again and puts the earlier writer back.
 * Because Console.Out and Host are process-wide, test parallelization is turned off. StartGame
 * must run before the player properties are read. The helpers spawn chests, pickers and terminals,
 * collect the pickups a drop creates, and count items in a master's inventory.
 */
using System;
using System.IO;
using System.Linq;
using PersonalEulogy;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PersonalEulogy.Tests
{
    public abstract class PluginTest : IDisposable
    {
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter previousOut = Console.Out;

        protected PluginTest()
        {
            Console.SetOut(log);
            Host.Reset();
        }

        protected string Log => log.ToString();

        protected CharacterMaster HostPlayer { get; private set; }

        protected CharacterMaster RemotePlayer { get; private set; }

        protected static Plugin Load()
        {
            return Host.LoadPlugin<Plugin>();
        }

        /// <summary>
        /// Loads the plugin before the run starts, then adds the host as the local player and the
        /// remote as a player with its own client connection. By default only the host holds Eulogy
        /// Zero stacks (20).
        /// </summary>
        protected void StartGame(int hostStacks = 20, int remoteStacks = 0, string scene = "golemplains", ulong seed = 1UL)
        {
            Load();
            Host.StartRun(seed, scene);
            HostPlayer = Host.AddPlayer("Host", true, hostStacks);
            RemotePlayer = Host.AddPlayer("Remote", false, remoteStacks);
        }

        protected static UniquePickup Unique(string name)
        {
            return new UniquePickup(Host.Pickup(name));
        }

        protected static bool IsLunar(PickupIndex pickup)
        {
            return PickupCatalog.GetPickupDef(pickup).isLunar;
        }

        /// <summary>
        /// Snapshots the pickups already present, runs the drop, and keeps only pickups missing
        /// from the snapshot. If none appear at once, it ticks up to 100 times. If nothing lands,
        /// it returns an empty array, which makes the callers' Single throw.
        /// </summary>
        protected static GenericPickupController[] Landed(Action drop)
        {
            GenericPickupController[] before = UnityEngine.Object.FindObjectsOfType<GenericPickupController>();
            drop();
            GenericPickupController[] landed = UnityEngine.Object.FindObjectsOfType<GenericPickupController>().Except(before).ToArray();
            for (int tick = 0; tick < 100 && landed.Length == 0; tick++)
            {
                EngineLoop.Tick();
                landed = UnityEngine.Object.FindObjectsOfType<GenericPickupController>().Except(before).ToArray();
            }
            return landed;
        }

        protected static GenericPickupController ChestDrop(string itemName, Vector3 position)
        {
            ChestBehavior chest = Host.Spawn<ChestBehavior>("Chest", position);
            chest.currentPickup = Unique(itemName);
            EngineLoop.Tick(20);
            return Landed(chest.ItemDrop).Single();
        }

        /// <summary>
        /// The options are Syringe, Hoof and Behemoth in that order, and tests rely on index 1
        /// being Hoof. The participant may be null, meaning no master.
        /// </summary>
        protected static PickupPickerController Picker(Vector3 position, CharacterMaster participant)
        {
            PickupPickerController picker = Host.Spawn<PickupPickerController>("OptionChest", position);
            picker.gameObject.AddComponent<OptionChestBehavior>();
            picker.gameObject.AddComponent<NetworkUIPromptController>().currentParticipantMaster = participant;
            picker.options = new[] { "Syringe", "Hoof", "Behemoth" }
                .Select(n => new PickupPickerController.Option { pickup = Unique(n), available = true })
                .ToArray();
            return picker;
        }

        protected static ShopTerminalBehavior Terminal(string itemName, Vector3 position)
        {
            ShopTerminalBehavior terminal = Host.Spawn<ShopTerminalBehavior>("MultiShopTerminal", position);
            terminal.pickupDisplay = terminal.gameObject.AddComponent<PickupDisplay>();
            terminal.pickup = Unique(itemName);
            EngineLoop.Tick(20);
            return terminal;
        }

        protected static int CountOf(CharacterMaster master, PickupIndex pickup)
        {
            return master.inventory.GetItemCountEffective(PickupCatalog.GetPickupDef(pickup).itemIndex);
        }

        protected static int Count(CharacterMaster master, string itemName)
        {
            // Looks the item up by name; an unknown name gives null and the itemIndex access
            // throws.
            return master.inventory.GetItemCountEffective(ItemCatalog.FindItemDef(itemName).itemIndex);
        }

        public void Dispose()
        {
            Host.Reset();
            Console.SetOut(previousOut);
        }
    }
}
