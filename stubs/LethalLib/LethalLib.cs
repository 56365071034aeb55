// Stand-in for the LethalLib library: network prefabs, and items registered for the ship and the store.
using System.Collections.Generic;
using BepInEx;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LethalLib
{
    [BepInPlugin("evaisa.lethallib", "LethalLib", "1.2.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private void Awake() => SceneManager.sceneLoaded += (_, _) => Modules.Items.AddToScene();
    }
}

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        /// <summary>An asset object (outside every scene) with a NetworkObject, registered with the netcode.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            var prefab = new GameObject(name) { asset = true, hideFlags = HideFlags.HideAndDontSave };
            prefab.AddComponent<NetworkObject>();
            NetworkManager.RegisterPrefab(prefab);
            return prefab;
        }
    }

    public static class Items
    {
        private static readonly List<Item> Registered = new();
        private static readonly List<(Item Item, TerminalNode Info, int Price)> Shop = new();

        public static void RegisterItem(Item item) { if (!Registered.Contains(item)) Registered.Add(item); }

        /// <summary>
        /// In this stub buyNode1 and buyNode2 are ignored, so the terminal gets no purchase or
        /// confirmation page for the item; LethalLib itself uses given buy nodes for those screens.
        /// </summary>
        public static void RegisterShopItem(Item item, TerminalNode buyNode1, TerminalNode buyNode2, TerminalNode itemInfo, int price)
        {
            RegisterItem(item);
            item.creditsWorth = price;
            Shop.Add((item, itemInfo, price));
        }

        /// <summary>Adds the registered items to a newly loaded ship's item list and store.</summary>
        internal static void AddToScene()
        {
            StartOfRound round = Object.FindObjectOfType<StartOfRound>();
            if (round && round.allItemsList)
                foreach (Item item in Registered) if (!round.allItemsList.itemsList.Contains(item)) round.allItemsList.itemsList.Add(item);
            Terminal terminal = Object.FindObjectOfType<Terminal>();
            if (!terminal) return;
            var store = new List<Item>(terminal.buyableItemsList ?? new Item[0]);
            foreach ((Item item, TerminalNode info, int price) in Shop)
            {
                if (store.Contains(item)) continue;
                store.Add(item);
                terminal.buyableItemInfo.Add(info);
            }
            terminal.buyableItemsList = store.ToArray();
        }
    }
}
