// Stand-in for Risk of Rain 2's world objects: droplets and ground pickups, chests, terminals, pickers, shrines, boss rewards, pings and notifications.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public interface IInspectInfoProvider
    {
        string GetInfo();
    }

    public class PickupDisplay : MonoBehaviour
    {
        public PickupIndex shownPickup { get; private set; } = PickupIndex.none;

        public void SetPickup(ref UniquePickup newPickup, bool isTemporary)
        {
            // Only the index is recorded and isTemporary is ignored; the game's display also
            // builds the pickup's model.
            shownPickup = newPickup.pickupIndex;
        }
    }

    public class GenericPickupController : NetworkBehaviour, IInspectInfoProvider
    {
        public struct CreatePickupInfo
        {
            public UniquePickup pickup;
            public Vector3 position;
        }

        private UniquePickup _pickupState;
        public PickupDisplay pickupDisplay;

        public UniquePickup pickup
        {
            get => _pickupState;
            set => _pickupState = value;
        }

        public PickupIndex pickupIndex => pickup.pickupIndex;

        public static GenericPickupController CreatePickup(CreatePickupInfo createPickupInfo)
        {
            GameObject gameObject = new GameObject("GenericPickup");
            gameObject.transform.position = createPickupInfo.position;
            GenericPickupController controller = gameObject.AddComponent<GenericPickupController>();
            controller._pickupState = createPickupInfo.pickup;
            controller.pickupDisplay = gameObject.AddComponent<PickupDisplay>();
            NetworkServer.Spawn(gameObject);
            return controller;
        }

        public override void OnStartServer()
        {
            pickupDisplay.SetPickup(ref _pickupState, false);
        }

        public void AttemptGrant(CharacterBody body)
        {
            if (!NetworkServer.active || body == null || body.inventory == null)
                return;
            PickupDef def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            if (def == null)
                return;
            if (def.itemIndex != ItemIndex.None)
            {
                body.inventory.GiveItemPermanent(def.itemIndex, 1);
                Destroy(gameObject);
                return;
            }
            EquipmentIndex previous = body.inventory.currentEquipmentIndex;
            body.inventory.SetEquipmentIndex(def.equipmentIndex);
            if (previous == EquipmentIndex.None)
            {
                Destroy(gameObject);
                return;
            }
            _pickupState = new UniquePickup(PickupCatalog.FindPickupIndex(previous));
            pickupDisplay.SetPickup(ref _pickupState, false);
        }

        public void OnTriggerStay(Collider other)
        {
            if (!NetworkServer.active || other == null)
                return;
            PickupDef def = PickupCatalog.GetPickupDef(pickupIndex);
            CharacterBody body = other.GetComponent<CharacterBody>();
            if (def != null && def.itemIndex != ItemIndex.None && !def.isLunar && body != null)
                AttemptGrant(body);
        }

        public Interactability GetInteractability(Interactor activator)
        {
            PickupDef def = PickupCatalog.GetPickupDef(pickupIndex);
            return def != null && (def.isLunar || def.equipmentIndex != EquipmentIndex.None) ? Interactability.Available : Interactability.Disabled;
        }

        public void OnInteractionBegin(Interactor activator)
        {
            AttemptGrant(activator.GetComponent<CharacterBody>());
        }

        public string GetDisplayName()
        {
            PickupDef def = PickupCatalog.GetPickupDef(pickupIndex);
            return def != null ? Language.GetString(def.nameToken) : string.Empty;
        }

        public string GetContextString(Interactor activator)
        {
            return string.Format(Language.GetString("PICKUP_CONTEXT"), GetDisplayName());
        }

        public string GetInfo()
        {
            PickupDef def = PickupCatalog.GetPickupDef(pickupIndex);
            return def != null ? Language.GetString(def.nameToken) : string.Empty;
        }
    }

    public class PickupDropletController : MonoBehaviour
    {
        private const float FlightTime = 0.5f;
        private GenericPickupController.CreatePickupInfo createPickupInfo;
        private float landsAt;

        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity)
        {
            CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = pickup, position = position }, position, velocity);
        }

        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            GameObject gameObject = new GameObject("PickupDroplet");
            gameObject.transform.position = position;
            PickupDropletController droplet = gameObject.AddComponent<PickupDropletController>();
            // The game's droplet is a physics object that makes its pickup on impact; this one
            // lands after a fixed half second of fixed time, moved by a tenth of its horizontal
            // velocity.
            pickupInfo.position = position + new Vector3(velocity.x, 0f, velocity.z) * 0.1f;
            droplet.createPickupInfo = pickupInfo;
            droplet.landsAt = Time.fixedTime + FlightTime;
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || Time.fixedTime < landsAt)
                return;
            PickupIndex landing = createPickupInfo.pickup.pickupIndex;
            if (RoR2.Items.RandomlyLunarUtils.CanReplace(landing))
                createPickupInfo.pickup = new UniquePickup(RoR2.Items.RandomlyLunarUtils.CheckForLunarReplacement(landing, Run.instance.treasureRng));
            GenericPickupController.CreatePickup(createPickupInfo);
            Destroy(gameObject);
        }
    }

    public class ChestBehavior : NetworkBehaviour
    {
        public UniquePickup currentPickup = new UniquePickup(PickupIndex.none);

        public void ItemDrop()
        {
            if (!NetworkServer.active || currentPickup.pickupIndex == PickupIndex.none)
                return;
            PickupDropletController.CreatePickupDroplet(currentPickup, transform.position, new Vector3(0f, 20f, 2f));
            currentPickup = new UniquePickup(PickupIndex.none);
        }
    }

    public class PurchaseInteraction : NetworkBehaviour
    {
        public bool available = true;
        public string displayNameToken;
    }

    public class ShopTerminalBehavior : NetworkBehaviour
    {
        public UniquePickup pickup = new UniquePickup(PickupIndex.none);
        public PickupDisplay pickupDisplay;
        public CharacterMaster printerBuyer;

        public UniquePickup CurrentPickup()
        {
            return pickup;
        }

        public void DropPickup()
        {
            if (!NetworkServer.active)
                return;
            PickupDef def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            if (printerBuyer == null)
                PickupDropletController.CreatePickupDroplet(pickup, transform.position, new Vector3(0f, 15f, 3f));
            else if (def != null && def.itemIndex != ItemIndex.None)
                printerBuyer.inventory.GiveItemPermanent(def.itemIndex, 1);
        }

        public void SetNoPickup()
        {
            pickup = new UniquePickup(PickupIndex.none);
        }
    }

    public class OptionChestBehavior : NetworkBehaviour
    {
    }

    public class NetworkUIPromptController : NetworkBehaviour
    {
        public CharacterMaster currentParticipantMaster;
    }

    public class PickupPickerController : NetworkBehaviour
    {
        public struct Option
        {
            public UniquePickup pickup;
            public bool available;
        }

        public Option[] options = Array.Empty<Option>();

        public PickupIndex[] panelOptions { get; private set; } = Array.Empty<PickupIndex>();

        public void OnDisplayBegin()
        {
            panelOptions = options.Select(o => o.pickup.pickupIndex).ToArray();
        }

        public void HandlePickupSelected(int choiceIndex)
        {
            if (!NetworkServer.active || choiceIndex < 0 || choiceIndex >= options.Length || !options[choiceIndex].available)
                return;
            GenericPickupController.CreatePickup(new GenericPickupController.CreatePickupInfo { pickup = options[choiceIndex].pickup, position = transform.position });
            Destroy(gameObject);
        }
    }

    public class ShrineChanceBehavior : NetworkBehaviour
    {
        public UniquePickup dropPickup;

        public void AddShrineStack(Interactor activator)
        {
            // Every call drops an item here, while the game's shrine rolls a chance to fail.
            if (NetworkServer.active)
                PickupDropletController.CreatePickupDroplet(dropPickup, transform.position, new Vector3(0f, 20f, 4f));
        }
    }

    public class DamageReport
    {
        public CharacterBody victimBody;
    }

    public class EquipmentSlot : NetworkBehaviour
    {
        public UniquePickup bossHunterDrop;

        public bool FireBossHunter()
        {
            if (!NetworkServer.active)
                return false;
            // The game's boss hunter first kills a targeted boss; this stub just drops
            // bossHunterDrop at the slot.
            PickupDropletController.CreatePickupDroplet(bossHunterDrop, transform.position, new Vector3(0f, 15f, 2f));
            return true;
        }
    }

    public class BossGroup : NetworkBehaviour
    {
        public UniquePickup rewardPickup;

        public void DropRewards()
        {
            if (!NetworkServer.active)
                return;
            int count = PlayerCharacterMasterController.instances.Count;
            for (int i = 0; i < count; i++)
            {
                double angle = 2.0 * Math.PI * i / count;
                Vector3 velocity = new Vector3((float)Math.Cos(angle) * 15f, 25f, (float)Math.Sin(angle) * 15f);
                PickupDropletController.CreatePickupDroplet(rewardPickup, transform.position, velocity);
            }
        }
    }

    public class TeleporterInteraction : NetworkBehaviour
    {
        public BossGroup bossGroup;

        public static TeleporterInteraction instance { get; private set; }

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            if (instance == this)
                instance = null;
        }
    }

    public class PingerController : NetworkBehaviour
    {
        public struct PingInfo
        {
            public GameObject targetGameObject;
        }

        public PingInfo currentPing;
        private PingIndicator pingIndicator;

        public void SetCurrentPing(PingInfo newPingInfo)
        {
            currentPing = newPingInfo;
            if (pingIndicator == null)
                pingIndicator = new GameObject("PingIndicator").AddComponent<PingIndicator>();
            pingIndicator.pingTarget = newPingInfo.targetGameObject;
            pingIndicator.RebuildPing();
        }
    }

    public class CharacterMasterNotificationQueue : MonoBehaviour
    {
        public readonly List<PickupIndex> notifications = new List<PickupIndex>();

        public static void PushPickupNotification(CharacterMaster characterMaster, PickupIndex pickupIndex, bool isTemporary = false, int upgradeCount = 0)
        {
            CharacterMasterNotificationQueue queue = characterMaster.GetComponent<CharacterMasterNotificationQueue>() ?? characterMaster.gameObject.AddComponent<CharacterMasterNotificationQueue>();
            // isTemporary and upgradeCount are ignored and the index is only appended, while the
            // game shows a timed notification on screen.
            queue.notifications.Add(pickupIndex);
        }
    }
}

namespace RoR2.UI
{
    public class PingIndicator : MonoBehaviour
    {
        public GameObject pingTarget;
        public string pingText;

        public void RebuildPing()
        {
            GenericPickupController pickup = pingTarget != null ? pingTarget.GetComponent<GenericPickupController>() : null;
            ShopTerminalBehavior terminal = pingTarget != null ? pingTarget.GetComponent<ShopTerminalBehavior>() : null;
            PickupDef def = PickupCatalog.GetPickupDef(pickup != null ? pickup.pickupIndex : terminal != null ? terminal.CurrentPickup().pickupIndex : PickupIndex.none);
            // Only the text is built; the game's indicator also places and shows a marker in the
            // world.
            pingText = def != null ? "Found: " + Language.GetString(def.nameToken) : string.Empty;
        }
    }
}

namespace RoR2.Items
{
    public static class RandomlyLunarUtils
    {
        public static bool CanReplace(PickupIndex pickupIndex)
        {
            PickupDef def = PickupCatalog.GetPickupDef(pickupIndex);
            return def != null && !def.isLunar && TeamEulogyStacks() > 0;
        }

        public static PickupIndex CheckForLunarReplacement(PickupIndex pickupIndex, Xoroshiro128Plus rng)
        {
            PickupDef def = PickupCatalog.GetPickupDef(pickupIndex);
            if (def == null || rng.nextNormalizedFloat >= 0.05f * TeamEulogyStacks())
                return pickupIndex;
            List<PickupIndex> pool = Run.instance.availableLunarCombinedDropList
                .Where(p => (PickupCatalog.GetPickupDef(p).itemIndex != ItemIndex.None) == (def.itemIndex != ItemIndex.None))
                .ToList();
            return pool.Count > 0 ? pool[rng.RangeInt(0, pool.Count)] : pickupIndex;
        }

        private static int TeamEulogyStacks()
        {
            return PlayerCharacterMasterController.instances.Sum(p => p.master.inventory.GetItemCountEffective(DLC1Content.Items.RandomlyLunar.itemIndex));
        }
    }
}

namespace RoR2.Artifacts
{
    public static class SacrificeArtifactManager
    {
        public static UniquePickup dropPickup;

        public static void OnServerCharacterDeath(DamageReport damageReport)
        {
            if (NetworkServer.active && damageReport.victimBody != null)
                PickupDropletController.CreatePickupDroplet(dropPickup, damageReport.victimBody.transform.position, new Vector3(0f, 20f, 0f));
        }
    }
}
