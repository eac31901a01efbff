/*
 * Server-side tests of which pickups get a personal view and what each player receives. By default
 * the host holds 20 Eulogy Zero stacks and the remote player none, so the host is expected to see
 * lunars and the remote player the originals. Drops come from chests, shops, printers, pickers,
 * shrines, sacrifice, the boss hunter and teleporter bosses. Further tests cover excluded scenes
 * and pickups, seed repeatability, the configured chance and monster inventories.
 */
using System;
using System.IO;
using System.Linq;
using RoR2;
using RoR2.Artifacts;
using StandIn;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace PersonalEulogy.Tests
{
    public class ServerTests : PluginTest
    {
        private static ShrineChanceBehavior Shrine(string itemName)
        {
            ShrineChanceBehavior shrine = Host.Spawn<ShrineChanceBehavior>("ShrineChance", new Vector3(60f, 0f, 0f));
            shrine.dropPickup = Unique(itemName);
            return shrine;
        }

        /// <summary>
        /// Fires the shrine with no interactor and expects exactly one new pickup; Single throws on
        /// zero or several.
        /// </summary>
        private static GenericPickupController ShrineDrop(ShrineChanceBehavior shrine)
        {
            return Landed(() => shrine.AddShrineStack(null)).Single();
        }

        [Fact]
        public void VanillaTeamWideEulogySwapIsOff()
        {
            Host.StartRun(1UL);
            CharacterMaster player = Host.AddPlayer("Host", true, 20);
            // Kept as an Action so that the same droplet can be created before and after loading.
            Action drop = () => PickupDropletController.CreatePickupDroplet(Unique("Syringe"), Vector3.zero, Vector3.zero);
            // Without the plugin, the game's own team-wide Eulogy Zero swap is expected to store a
            // lunar in the pickup itself.
            Assert.True(IsLunar(Landed(drop).Single().pickup.pickupIndex));

            // Loaded after the run and the player exist, the plugin must still turn that swap off,
            // so the stored pickup stays the Syringe.
            Load();

            Assert.Equal(Host.Pickup("Syringe"), Landed(drop).Single().pickup.pickupIndex);
        }

        [Fact]
        public void ChestDropInheritsTheChestsRolls()
        {
            StartGame();

            GenericPickupController pickup = ChestDrop("Syringe", Vector3.zero);
            PickupIndex hostView = pickup.pickupDisplay.shownPickup;
            int before = CountOf(HostPlayer, hostView);
            // Granting gives the host the lunar it saw, not the Syringe the chest held.
            pickup.AttemptGrant(HostPlayer.GetBody());

            Assert.True(IsLunar(hostView));
            Assert.Equal(before + 1, CountOf(HostPlayer, hostView));
            Assert.Equal(0, Count(HostPlayer, "Syringe"));
        }

        [Fact]
        public void MultishopTerminalIsPersonalAndItsDropInheritsIt()
        {
            StartGame();
            ShopTerminalBehavior terminal = Terminal("Hoof", new Vector3(10f, 0f, 0f));
            PickupIndex terminalView = terminal.pickupDisplay.shownPickup;

            // The drop is expected to show the same view the terminal showed, and SetNoPickup must
            // clear the terminal display to PickupIndex.none.
            GenericPickupController dropped = Landed(terminal.DropPickup).Single();
            terminal.SetNoPickup();

            Assert.True(IsLunar(terminalView));
            Assert.Equal(terminalView, dropped.pickupDisplay.shownPickup);
            Assert.Equal(PickupIndex.none, terminal.pickupDisplay.shownPickup);
        }

        [Fact]
        public void PrinterGivesEachBuyerItsOwnView()
        {
            StartGame();
            ShopTerminalBehavior printer = Terminal("Syringe", new Vector3(20f, 0f, 0f));
            PickupIndex hostView = printer.pickupDisplay.shownPickup;
            int before = CountOf(HostPlayer, hostView);

            // The test expects each DropPickup to put the item straight into the current
            // printerBuyer's inventory, with no grant or tick in between. The host gets its lunar
            // view and the remote player the Syringe.
            printer.printerBuyer = HostPlayer;
            printer.DropPickup();
            printer.printerBuyer = RemotePlayer;
            printer.DropPickup();

            Assert.True(IsLunar(hostView));
            Assert.Equal(before + 1, CountOf(HostPlayer, hostView));
            Assert.Equal(0, Count(HostPlayer, "Syringe"));
            Assert.Equal(1, Count(RemotePlayer, "Syringe"));
        }

        [Fact]
        public void PickerShowsPersonalOptionsAndTheChosenPickupCarriesThem()
        {
            StartGame();
            PickupPickerController picker = Picker(Vector3.zero, HostPlayer);
            EngineLoop.Tick(20);

            // OnDisplayBegin fills panelOptions for the participant, the host; shown[1] is the
            // view for Hoof in the helper's order.
            picker.OnDisplayBegin();
            PickupIndex[] shown = picker.panelOptions;
            int before = CountOf(HostPlayer, shown[1]);
            // The selected pickup must carry the view shown in the panel, so granting it adds one
            // shown[1] and no Hoof.
            GenericPickupController chosen = Landed(() => picker.HandlePickupSelected(1)).Single();
            chosen.AttemptGrant(HostPlayer.GetBody());

            Assert.All(shown, p => Assert.True(IsLunar(p)));
            Assert.Equal(before + 1, CountOf(HostPlayer, shown[1]));
            Assert.Equal(0, Count(HostPlayer, "Hoof"));
        }

        [Fact]
        public void PickersOfOneGroupShareOneCandidatePerOriginal()
        {
            StartGame();
            // The first two pickers stand 5 units apart and are expected to form one group sharing
            // each original's view. The picker 500 units away must roll its own.
            PickupPickerController first = Picker(Vector3.zero, HostPlayer);
            PickupPickerController second = Picker(new Vector3(5f, 0f, 0f), HostPlayer);
            PickupPickerController apart = Picker(new Vector3(500f, 0f, 0f), HostPlayer);
            EngineLoop.Tick(20);

            first.OnDisplayBegin();
            second.OnDisplayBegin();
            apart.OnDisplayBegin();

            Assert.Equal(first.panelOptions, second.panelOptions);
            Assert.NotEqual(first.panelOptions, apart.panelOptions);
            // The options array itself keeps the original Hoof; only the panel shows the views.
            Assert.Equal(Host.Pickup("Hoof"), first.options[1].pickup.pickupIndex);
        }

        [Fact]
        public void ShrineSacrificeAndTricornDropsGetPersonalRolls()
        {
            StartGame();
            ShrineChanceBehavior shrine = Shrine("Syringe");
            // Three more drop sources: a chance shrine, the sacrifice artifact's drop on a
            // character's death, and the equipment slot's boss hunter drop.
            EquipmentSlot slot = Host.Spawn<EquipmentSlot>("EquipmentSlot", new Vector3(-60f, 0f, 0f));
            slot.bossHunterDrop = Unique("Knurl");
            SacrificeArtifactManager.dropPickup = Unique("Hoof");
            CharacterBody victim = Host.Spawn<CharacterBody>("LemurianBody", new Vector3(0f, 0f, 60f));

            GenericPickupController[] drops = Landed(() =>
            {
                shrine.AddShrineStack(null);
                SacrificeArtifactManager.OnServerCharacterDeath(new DamageReport { victimBody = victim });
                slot.FireBossHunter();
            });

            // Each source must drop exactly once. Each drop displays a lunar for the host yet
            // stores a non-lunar pickup, so the view lives in the display while the stored pickup
            // keeps its original.
            Assert.Equal(3, drops.Length);
            Assert.All(drops, d => Assert.True(IsLunar(d.pickupDisplay.shownPickup)));
            Assert.All(drops, d => Assert.False(IsLunar(d.pickup.pickupIndex)));
        }

        private static BossGroup TeleporterBoss()
        {
            // Gives the teleporter a boss group whose reward is Behemoth; the tests expect
            // DropRewards to drop two pickups.
            TeleporterInteraction teleporter = Host.Spawn<TeleporterInteraction>("Teleporter", new Vector3(100f, 0f, 0f));
            teleporter.bossGroup = Host.Spawn<BossGroup>("BossGroup", teleporter.transform.position);
            teleporter.bossGroup.rewardPickup = Unique("Behemoth");
            return teleporter.bossGroup;
        }

        [Fact]
        public void TeleporterBossRewardsGetPersonalRolls()
        {
            StartGame();

            GenericPickupController[] rewards = Landed(TeleporterBoss().DropRewards);

            Assert.Equal(2, rewards.Length);
            Assert.All(rewards, r => Assert.True(IsLunar(r.pickupDisplay.shownPickup)));
        }

        [Theory]
        [InlineData("bazaar")]
        [InlineData("meridian")]
        [InlineData("solusweb")]
        public void BossRewardsStayOriginalInExcludedScenes(string scene)
        {
            // Even with the host's 20 stacks, every reward in these scenes must show the original
            // Behemoth.
            StartGame(scene: scene);

            GenericPickupController[] rewards = Landed(TeleporterBoss().DropRewards);

            Assert.Equal(2, rewards.Length);
            Assert.All(rewards, r => Assert.Equal(Host.Pickup("Behemoth"), r.pickupDisplay.shownPickup));
        }

        [Fact]
        public void TakingAPickupGrantsTheTakersOwnView()
        {
            StartGame();
            ShrineChanceBehavior shrine = Shrine("Syringe");
            // Both drops come from one shrine; which player takes which is decided only by the
            // grants below.
            GenericPickupController forRemote = ShrineDrop(shrine);
            GenericPickupController forHost = ShrineDrop(shrine);
            PickupIndex hostView = forHost.pickupDisplay.shownPickup;
            int before = CountOf(HostPlayer, hostView);

            forRemote.AttemptGrant(RemotePlayer.GetBody());
            forHost.AttemptGrant(HostPlayer.GetBody());

            // Each taker receives its own view: the remote player gets the Syringe, and the host
            // gets the lunar it saw.
            Assert.Equal(1, Count(RemotePlayer, "Syringe"));
            Assert.True(IsLunar(hostView));
            Assert.Equal(before + 1, CountOf(HostPlayer, hostView));
            Assert.Equal(0, Count(HostPlayer, "Syringe"));
        }

        [Fact]
        public void EquipmentSwapRebasesTheRecordOnWhatIsLeft()
        {
            StartGame();
            // The host holds Fruit and the shrine drops Fruit, which the host is expected to see
            // as Meteor.
            EquipmentIndex fruit = PickupCatalog.GetPickupDef(Host.Pickup("Fruit")).equipmentIndex;
            HostPlayer.inventory.SetEquipmentIndex(fruit);
            GenericPickupController pickup = ShrineDrop(Shrine("Fruit"));
            Assert.Equal(Host.Pickup("Meteor"), pickup.pickupDisplay.shownPickup);

            // Taking the pickup equips Meteor and leaves the host's old Fruit in the pickup. The
            // pickup now shows that Fruit as itself rather than as a new roll, so a second grant
            // gives the Fruit back.
            pickup.AttemptGrant(HostPlayer.GetBody());
            Assert.Equal(Host.Pickup("Meteor"), PickupCatalog.FindPickupIndex(HostPlayer.inventory.currentEquipmentIndex));
            Assert.Equal(Host.Pickup("Fruit"), pickup.pickup.pickupIndex);
            Assert.Equal(Host.Pickup("Fruit"), pickup.pickupDisplay.shownPickup);

            pickup.AttemptGrant(HostPlayer.GetBody());
            Assert.Equal(fruit, HostPlayer.inventory.currentEquipmentIndex);
        }

        [Theory]
        [InlineData(20, true)]
        [InlineData(0, false)]
        public void MonsterItemsTurnLunarByAllPlayersStacks(int hostStacks, bool turnsLunar)
        {
            // The monster master has no PlayerCharacterMasterController, so it is not one of the
            // players. Its Syringe is expected to turn lunar only when a player holds stacks, and
            // the host's own Syringe must stay.
            StartGame(hostStacks: hostStacks);
            GameObject monster = new GameObject("LemurianMaster");
            Inventory inventory = monster.AddComponent<Inventory>();
            monster.AddComponent<CharacterMaster>();
            NetworkServer.Spawn(monster);

            inventory.GiveItemPermanent(ItemCatalog.FindItemDef("Syringe").itemIndex, 1);
            HostPlayer.inventory.GiveItemPermanent(ItemCatalog.FindItemDef("Syringe").itemIndex, 1);

            // Checks every lunar item pickup for a count in the monster inventory, since the test
            // does not fix which lunar is given.
            bool gotLunar = PickupCatalog.allPickups.Any(p => p.isLunar && p.itemIndex != ItemIndex.None && inventory.GetItemCountEffective(p.itemIndex) > 0);
            Assert.Equal(turnsLunar, gotLunar);
            Assert.Equal(turnsLunar ? 0 : 1, inventory.GetItemCountEffective(ItemCatalog.FindItemDef("Syringe").itemIndex));
            Assert.Equal(1, Count(HostPlayer, "Syringe"));
        }

        /// <summary>
        /// Draws count views from one new shrine, destroying each pickup after reading its display
        /// and the shrine at the end.
        /// </summary>
        private static PickupIndex[] ShrineViews(int count)
        {
            ShrineChanceBehavior shrine = Shrine("Syringe");
            PickupIndex[] views = new PickupIndex[count];
            for (int i = 0; i < count; i++)
            {
                GenericPickupController pickup = ShrineDrop(shrine);
                views[i] = pickup.pickupDisplay.shownPickup;
                UnityEngine.Object.Destroy(pickup.gameObject);
            }
            UnityEngine.Object.Destroy(shrine.gameObject);
            return views;
        }

        [Fact]
        public void SameRunSeedGivesTheSameRolls()
        {
            // Host.EndRun destroys only the Run, SceneInfo and Stage objects, so the loaded plugin
            // and both players carry into each new run. Seed 7 twice must repeat the five views,
            // and seed 8 must differ.
            StartGame(seed: 7UL);
            PickupIndex[] first = ShrineViews(5);
            Host.EndRun();
            Host.StartRun(7UL);
            PickupIndex[] again = ShrineViews(5);
            Host.EndRun();
            Host.StartRun(8UL);
            PickupIndex[] other = ShrineViews(5);

            Assert.Equal(first, again);
            Assert.NotEqual(first, other);
        }

        [Fact]
        public void ConfiguredChanceDecidesAndDecisionsAreLogged()
        {
            // Written before StartGame loads the plugin, with a chance of 0 and decision logging
            // on. The path is relative to the working directory.
            string path = Path.Combine("BepInEx", "config", Plugin.PluginGuid + ".cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "[General]\nChance per Eulogy Zero stack = 0\n\n[Debug]\nLog personalized decisions = true\n");
            try
            {
                StartGame();
                GenericPickupController pickup = ShrineDrop(Shrine("Syringe"));

                Assert.Equal(Host.Pickup("Syringe"), pickup.pickupDisplay.shownPickup);
                Assert.Contains("Chance per stack: 0%.", Log);
                // At a chance of 0, the host's view stays the Syringe, and the decision log names
                // the host with "original".
                Assert.Contains("for Host: original", Log);
            }
            finally
            {
                // Deleted even when an assert fails, so later tests load the default 5% per stack.
                File.Delete(path);
            }
        }

        [Theory]
        [InlineData("LunarDagger")]
        [InlineData("ArtifactKey")]
        [InlineData("TitanGoldDuringTP")]
        [InlineData("PowerCube")]
        [InlineData("Meteor")]
        [InlineData("AffixRed")]
        public void IneligiblePickupsAreNeverReplaced(string name)
        {
            // Even with the host's 20 stacks, each of these pickups must show as itself.
            StartGame();

            GenericPickupController pickup = ShrineDrop(Shrine(name));

            Assert.Equal(Host.Pickup(name), pickup.pickupDisplay.shownPickup);
        }

        [Theory]
        [InlineData("golemplains", "ScavBackpack")]
        [InlineData("bazaar", "Chest")]
        public void ScavengerBackpackAndBazaarLootIsNeverReplaced(string scene, string chestName)
        {
            // On golemplains, only the chest object's name differs from ChestDrop's "Chest". In
            // bazaar a plain chest is used, so the scene alone must keep the Syringe.
            StartGame(scene: scene);
            ChestBehavior chest = Host.Spawn<ChestBehavior>(chestName, Vector3.zero);
            chest.currentPickup = Unique("Syringe");
            EngineLoop.Tick(20);

            GenericPickupController pickup = Landed(chest.ItemDrop).Single();

            Assert.Equal(Host.Pickup("Syringe"), pickup.pickupDisplay.shownPickup);
        }
    }
}
