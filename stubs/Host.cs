// Stand-in for the game and BepInEx playing their part: loading a plug-in, starting a run and a stage, adding players, spawning world objects, ticking, and playing as server or as one player's client.
using BepInEx;
using R2API.Networking;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace StandIn
{
    public static class Host
    {
        public static void Reset()
        {
            EngineLoop.Reset();
            NetworkServer.active = true;
            LocalUserManager.FirstLocalUser = null;
        }

        public static T LoadPlugin<T>() where T : BaseUnityPlugin
        {
            T plugin = new GameObject("BepInEx_Manager").AddComponent<T>();
            EngineLoop.Tick();
            return plugin;
        }

        public static Run StartRun(ulong seed, string sceneName = "golemplains")
        {
            Run run = new GameObject("Run").AddComponent<Run>();
            run.seed = seed;
            new GameObject("SceneInfo").AddComponent<SceneInfo>().sceneDef = new SceneDef { baseSceneName = sceneName };
            new GameObject("Stage").AddComponent<Stage>();
            EngineLoop.Tick();
            return run;
        }

        public static void EndRun()
        {
            Object.Destroy(Run.instance.gameObject);
            Object.Destroy(SceneInfo.instance.gameObject);
            foreach (Stage stage in Object.FindObjectsOfType<Stage>())
                Object.Destroy(stage.gameObject);
        }

        public static CharacterMaster AddPlayer(string userName, bool local, int eulogyStacks)
        {
            NetworkUser user = Spawn<NetworkUser>("NetworkUser", Vector3.zero);
            user.userName = userName;
            GameObject masterObject = new GameObject(userName + "Master");
            masterObject.AddComponent<Inventory>();
            masterObject.AddComponent<PingerController>();
            masterObject.AddComponent<PlayerCharacterMasterController>().networkUser = user;
            CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
            NetworkServer.Spawn(masterObject);
            master.body = Spawn<CharacterBody>(userName + "Body", Vector3.zero);
            master.body.master = master;
            master.body.gameObject.AddComponent<Collider>();
            master.body.gameObject.AddComponent<Interactor>();
            master.inventory.GiveItemPermanent(DLC1Content.Items.RandomlyLunar.itemIndex, eulogyStacks);
            if (local)
            {
                masterObject.GetComponent<NetworkIdentity>().hasAuthority = true;
                LocalUserManager.FirstLocalUser = new LocalUser();
            }
            else
            {
                user.GetComponent<NetworkIdentity>().connectionToClient = new NetworkConnection();
            }
            return master;
        }

        public static T Spawn<T>(string name, Vector3 position) where T : Component
        {
            GameObject gameObject = new GameObject(name);
            gameObject.transform.position = position;
            T component = gameObject.AddComponent<T>();
            NetworkServer.Spawn(gameObject);
            return component;
        }

        public static PickupIndex Pickup(string name)
        {
            ItemDef item = ItemCatalog.FindItemDef(name);
            if (item != null)
                return PickupCatalog.FindPickupIndex(item.itemIndex);
            foreach (PickupDef def in PickupCatalog.allPickups)
            {
                if (def.equipmentIndex != EquipmentIndex.None && string.Equals(EquipmentCatalog.GetEquipmentDef(def.equipmentIndex).name, name, System.StringComparison.Ordinal))
                    return def.pickupIndex;
            }
            return PickupIndex.none;
        }

        public static void PlayAs(CharacterMaster localPlayer, bool asServer)
        {
            NetworkServer.active = asServer;
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
                player.GetComponent<NetworkIdentity>().hasAuthority = player.master == localPlayer;
            LocalUserManager.FirstLocalUser = new LocalUser();
            NetworkConnection connection = localPlayer.playerCharacterMasterController.networkUser.connectionToClient;
            if (!asServer && connection != null)
                NetworkingAPI.ReceiveMessages(connection);
        }
    }
}
