// Stand-in for Risk of Rain 2's run, stage, scene and players: masters, inventories, bodies, network users and local users.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }

        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;

        public ulong seed;
        public Xoroshiro128Plus treasureRng;
        public List<PickupIndex> availableLunarCombinedDropList = new List<PickupIndex>();

        private void Awake()
        {
            instance = this;
        }

        private void Start()
        {
            treasureRng = new Xoroshiro128Plus(seed);
            // Every lunar pickup in the catalog enters the list, with no unlock or expansion
            // filtering as in the game.
            availableLunarCombinedDropList = PickupCatalog.allPickups.Where(p => p.isLunar).Select(p => p.pickupIndex).ToList();
            onRunStartGlobal?.Invoke(this);
        }

        private void OnDestroy()
        {
            onRunDestroyGlobal?.Invoke(this);
            if (instance == this)
                instance = null;
        }
    }

    public class Stage : NetworkBehaviour
    {
        public static event Action<Stage> onStageStartGlobal;

        private void Start()
        {
            onStageStartGlobal?.Invoke(this);
        }
    }

    public class SceneDef
    {
        public string baseSceneName;
    }

    public class SceneInfo : MonoBehaviour
    {
        public SceneDef sceneDef;

        public static SceneInfo instance { get; private set; }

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

    public class CharacterMaster : NetworkBehaviour
    {
        internal CharacterBody body;

        public Inventory inventory => GetComponent<Inventory>();

        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public CharacterBody GetBody()
        {
            return body;
        }
    }

    public class Inventory : NetworkBehaviour
    {
        private readonly Dictionary<ItemIndex, int> itemStacks = new Dictionary<ItemIndex, int>();

        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;

        public int GetItemCountEffective(ItemIndex itemIndex)
        {
            return itemStacks.TryGetValue(itemIndex, out int count) ? count : 0;
        }

        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1)
        {
            if (itemIndex == ItemIndex.None || count <= 0)
                return;
            // Only the count changes here; the game's inventory also marks itself dirty for
            // networking and raises its change event.
            itemStacks[itemIndex] = GetItemCountEffective(itemIndex) + count;
        }

        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex)
        {
            currentEquipmentIndex = newEquipmentIndex;
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public CharacterMaster master;

        public Inventory inventory => master != null ? master.inventory : null;
    }

    public class Interactor : MonoBehaviour
    {
    }

    public enum Interactability
    {
        Disabled,
        ConditionsNotMet,
        Available
    }

    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> InstancesList = new List<PlayerCharacterMasterController>();

        public static ReadOnlyCollection<PlayerCharacterMasterController> instances { get; } = InstancesList.AsReadOnly();

        public NetworkUser networkUser;

        public CharacterMaster master => GetComponent<CharacterMaster>();

        private void Awake()
        {
            InstancesList.Add(this);
        }

        private void OnDestroy()
        {
            InstancesList.Remove(this);
        }
    }

    public class NetworkUser : NetworkBehaviour
    {
        public string userName;
    }

    public class LocalUser
    {
    }

    public static class LocalUserManager
    {
        internal static LocalUser FirstLocalUser;

        public static LocalUser GetFirstLocalUser()
        {
            return FirstLocalUser;
        }
    }

    public static class Util
    {
        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId)
        {
            return NetworkIdentity.FindLocalObject(networkInstanceId);
        }
    }
}
