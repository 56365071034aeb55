// Stand-in for the host game's ship-scene managers: HUDManager, StartOfRound, Terminal, the network
// and menu managers, and the game's own messages between host and clients (GameRpc).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public enum SpecialHUDMenu { None, BeltBagInventory }

[Serializable]
public class HUDElement
{
    public CanvasGroup canvasGroup;
    public float targetAlpha = 1;
    public Coroutine fadeCoroutine;
}

public class BeltBagInventoryUI : MonoBehaviour
{
    public Image[] inventorySlots;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public TextMeshProUGUI[] controlTipLines;
    public Image[] itemSlotIcons, itemSlotIconFrames;
    public HUDElement Inventory;
    public Camera UICamera;
    public SpecialHUDMenu currentSpecialMenu;
    public Texture2D handOpenCursorTex, handClosedCursorTex;
    public Image cursorIcon, sprintMeterUI;
    public TextMeshProUGUI cursorTip, weightCounter;

    private void Awake() => Instance = this;

    public void ClearControlTips() { foreach (TextMeshProUGUI line in controlTipLines) line.text = string.Empty; }

    public void ChangeControlTipMultiple(string[] allLines)
    {
        ClearControlTips();
        for (int i = 0; allLines != null && i < allLines.Length && i < controlTipLines.Length; i++) controlTipLines[i].text = allLines[i];
    }

    internal void ShowSlot(PlayerControllerB player, int selected)
    {
        for (int slot = 0; slot < itemSlotIcons.Length; slot++)
        {
            GrabbableObject item = player.ItemSlots[slot];
            itemSlotIcons[slot].sprite = item ? item.itemProperties.itemIcon : null;
            itemSlotIcons[slot].enabled = item;
        }
    }

    /// <summary>Shows an element, then fades it to endAlpha after the delay.</summary>
    public void PingHUDElement(HUDElement element, float delay = 2f, float startAlpha = 1f, float endAlpha = 0.2f)
    {
        if (element.fadeCoroutine != null) StopCoroutine(element.fadeCoroutine);
        element.targetAlpha = startAlpha;
        element.canvasGroup.alpha = startAlpha;
        element.fadeCoroutine = StartCoroutine(Fade(element, delay, endAlpha));
    }

    private IEnumerator Fade(HUDElement element, float delay, float endAlpha)
    {
        yield return new WaitForSecondsRealtime(delay);
        element.targetAlpha = endAlpha;
        element.canvasGroup.alpha = endAlpha;
        element.fadeCoroutine = null;
    }

    public void SetMouseCursorSprite(Texture2D texture, Vector2? hotspot = null) => Cursor.SetCursor(texture, hotspot ?? Vector2.zero, CursorMode.Auto);

    /// <summary>The carried weight above the body's own, in pounds.</summary>
    public void UpdateWeightCounter()
    {
        PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
        if (!player) return;
        int pounds = Mathf.RoundToInt(Mathf.Clamp(player.carryWeight - 1f, 0f, 100f) * 105f);
        weightCounter.text = $"{pounds} lb";
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public AllItemsList allItemsList;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public bool inShipPhase = true, localPlayerUsingController;
    public int collidersAndRoomMaskAndDefault;

    private void Awake()
    {
        Instance = this;
        collidersAndRoomMaskAndDefault = LayerMask.GetMask("Colliders", "Room", "Default");
    }

    /// <summary>
    /// Start does nothing in this stub, unlike the game's StartOfRound, whose Start sets up the
    /// round when the ship scene begins.
    /// </summary>
    private void Start() { }

    internal void AddPlayer(PlayerControllerB player) => allPlayerScripts = allPlayerScripts.Append(player).ToArray();
    internal void RemovePlayer(PlayerControllerB player) => allPlayerScripts = allPlayerScripts.Where(p => p != player).ToArray();

    /// <summary>The ship is back in orbit and may land again.</summary>
    public void SetShipReadyToLand() => inShipPhase = true;
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
}

public class Terminal : NetworkBehaviour
{
    public Item[] buyableItemsList;
    /// <summary>The info page of each store entry, in the order of buyableItemsList.</summary>
    public List<TerminalNode> buyableItemInfo = new();
    public int groupCredits = 60;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    private void Awake() => Instance = this;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
    public GameObject menuContainer;
    public KepRemapPanel keybindsPanel;

    public void OpenQuickMenu()
    {
        isMenuOpen = true;
        menuContainer.SetActive(true);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    /// <summary>Closing the menu closes its panels too, and drops settings that were not saved.</summary>
    public void CloseQuickMenu()
    {
        isMenuOpen = false;
        keybindsPanel.gameObject.SetActive(false);
        menuContainer.SetActive(false);
        FindObjectOfType<IngamePlayerSettings>()?.DiscardChangedSettings();
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}

public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance { get; private set; }
    public bool InBuildMode;
    private void Awake() => Instance = this;
    public void CancelBuildMode(bool cancelBeforePlacement = true) => InBuildMode = false;
}

/// <summary>The keybinds panel of the quick menu: one row a stock action while it is shown.</summary>
public class KepRemapPanel : MonoBehaviour
{
    private void OnEnable() => LoadKeybindsUI();
    private void OnDisable() => UnloadKeybindsUI();

    public void LoadKeybindsUI()
    {
        foreach (UnityEngine.InputSystem.InputActionMap map in UnityEngine.InputSystem.InputSystem.actions.actionMaps)
            foreach (UnityEngine.InputSystem.InputAction action in map.actions)
                new GameObject("Keybind " + action.name).transform.SetParent(transform, false);
    }

    public void UnloadKeybindsUI()
    {
        foreach (Transform row in transform) Destroy(row.gameObject);
    }
}

/// <summary>Binding changes are kept once saved; closing the menu drops the unsaved ones.</summary>
public class IngamePlayerSettings : MonoBehaviour
{
    public string savedBindings;
    public bool changesNotApplied;

    public void SaveChangedSettings()
    {
        savedBindings = UnityEngine.InputSystem.InputSystem.actions.SaveBindingOverridesAsJson();
        changesNotApplied = false;
    }

    public void DiscardChangedSettings() => changesNotApplied = false;
}

/// <summary>
/// The game's own host and client calls, carried as named messages: a client asks the host, and the
/// host answers every peer (itself included), as the game's server and client RPCs do.
/// </summary>
internal static class GameRpc
{
    internal const byte Grab = 1, Grabbed = 2, Switch = 3, Switched = 4, Throw = 5, Thrown = 6, Buy = 7, Bought = 8, Health = 9, Kill = 10, Killed = 11,
        HealthSet = 12, Held = 13, Move = 14, Moved = 15, Land = 16, Orbit = 17;
    private const string ServerName = "game.rpc.server", ClientName = "game.rpc.client";

    internal static void Register(NetworkManager manager)
    {
        if (manager.IsServer) manager.CustomMessagingManager.RegisterNamedMessageHandler(ServerName, (sender, reader) => Receive(reader, sender, true));
        manager.CustomMessagingManager.RegisterNamedMessageHandler(ClientName, (sender, reader) => { if (sender == NetworkManager.ServerClientId) Receive(reader, sender, false); });
    }

    internal static void ToServer(PlayerControllerB player, byte call, params ulong[] args) => Send(player, call, args, true);
    internal static void ToClients(PlayerControllerB player, byte call, params ulong[] args) => Send(player, call, args, false);

    /// <summary>Server only: tells a client that just joined what every player already carries.</summary>
    internal static void SyncHeld(ulong client)
    {
        if (!StartOfRound.Instance.inShipPhase) Send(GameNetworkManager.Instance.localPlayerController, Land, new ulong[0], false, client);
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            Send(player, Moved, player.transform.position.Bits(), false, client);
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            for (int slot = 0; slot < player.ItemSlots.Length; slot++)
                if (player.ItemSlots[slot]) Send(player, Held, new[] { player.ItemSlots[slot].NetworkObjectId, (ulong)slot, (ulong)player.currentItemSlot }, false, client);
    }

    internal static ulong[] Bits(this Vector3 v) => new[] { (ulong)(uint)BitConverter.SingleToInt32Bits(v.x), (ulong)(uint)BitConverter.SingleToInt32Bits(v.y), (ulong)(uint)BitConverter.SingleToInt32Bits(v.z) };

    private static void Send(PlayerControllerB player, byte call, ulong[] args, bool toServer, ulong? only = null)
    {
        NetworkManager manager = NetworkManager.Singleton;
        using var writer = new FastBufferWriter(16 + args.Length * 8, Allocator.Temp);
        writer.WriteValueSafe(player.NetworkObjectId);
        writer.WriteValueSafe(call);
        writer.WriteValueSafe(args.Length);
        foreach (ulong arg in args) writer.WriteValueSafe(arg);
        if (toServer) manager.CustomMessagingManager.SendNamedMessage(ServerName, NetworkManager.ServerClientId, writer);
        else
        {
            foreach (ulong client in manager.ConnectedClientsIds)
                if (only == null || only == client) manager.CustomMessagingManager.SendNamedMessage(ClientName, client, writer);
        }
    }

    private static void Receive(FastBufferReader reader, ulong sender, bool server)
    {
        reader.ReadValueSafe(out ulong playerId);
        reader.ReadValueSafe(out byte call);
        reader.ReadValueSafe(out int count);
        var args = new ulong[count];
        for (int i = 0; i < count; i++) reader.ReadValueSafe(out args[i]);
        NetworkManager manager = NetworkManager.Singleton;
        if (!manager.SpawnManager.SpawnedObjects.TryGetValue(playerId, out NetworkObject playerObject)) return;
        PlayerControllerB player = playerObject.GetComponent<PlayerControllerB>();
        // The host takes a call only from the client that owns the player it names.
        if (server && player.OwnerClientId != sender) return;
        GrabbableObject Item(ulong id) => manager.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject o) ? o.GetComponent<GrabbableObject>() : null;
        switch (call)
        {
            case Grab: player.GrabServer(Item(args[0])); break;
            case Grabbed:
                var reference = new NetworkObjectReference { NetworkObjectId = args[1] };
                player.GrabObjectClientRpc(args[0] == 1, reference);
                break;
            case Switch: ToClients(player, Switched, args); break;
            case Switched: player.SwitchToItemSlot((int)args[0]); break;
            case Throw: if (Item(args[0]) is { } thrown && thrown.playerHeldBy == player) ToClients(player, Thrown, args); break;
            case Thrown:
                if (Item(args[0]) is { } dropped) player.SetObjectAsNoLongerHeld(player.isInElevator, player.isInHangarShipRoom, player.transform.position + player.transform.forward * .6f, dropped);
                break;
            case Buy: GameSession.BuyServer(player, (int)args[0]); break;
            case Bought: UnityEngine.Object.FindObjectOfType<Terminal>().groupCredits = (int)args[0]; break;
            case Health: ToClients(player, HealthSet, args); break;
            case HealthSet: if (!player.IsOwner) player.health = (int)args[0]; break;
            case Held: if (Item(args[0]) is { } carried) player.SyncHeldItem(carried, (int)args[1], (int)args[2]); break;
            case Move: ToClients(player, Moved, args); break;
            case Moved: player.MoveTo(new Vector3(BitConverter.Int32BitsToSingle((int)args[0]), BitConverter.Int32BitsToSingle((int)args[1]), BitConverter.Int32BitsToSingle((int)args[2]))); break;
            case Land: GameSession.Landed(); break;
            case Orbit: GameSession.Orbited(); break;
            case Kill: ToClients(player, Killed); break;
            case Killed: player.Died(); break;
        }
    }
}
