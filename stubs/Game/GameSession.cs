// Stand-in for the host game itself: its boot, the ship scene it builds on each peer, the player
// prefab, the stock items and input actions, and the player's hands as launcher commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class GameSession
{
    private static GameObject playerPrefab;
    private static readonly List<Item> StockItems = new();
    private static readonly HashSet<GameObject> HudParts = new();
    private static string saveFile;

    /// <summary>Starts the engine side of the game: the network manager, the stock input actions.</summary>
    public static void Boot(string folder)
    {
        saveFile = Path.Combine(folder, "LCSaveFile1.txt");
        var network = new GameObject("NetworkManager");
        UnityEngine.Object.DontDestroyOnLoad(network);
        network.AddComponent<NetworkManager>();
        InputSystem.actions = StockActions();
        InputSystem.actions.Enable();
        // Nothing sits in the utility slot yet, so the game keeps its key off.
        InputSystem.actions.FindAction("UseUtilitySlot").Disable();
        playerPrefab = PlayerPrefab();
        // Netcode for GameObjects has no static RegisterPrefab; its prefabs are added on a
        // NetworkManager instance, such as through AddNetworkPrefab.
        NetworkManager.RegisterPrefab(playerPrefab);
        StockItems.Add(StockItem("Walkie-talkie", 7, 12, .0f, typeof(WalkieTalkie), "GrabWalkieTalkie", "DropWalkieTalkie", "ThrowWalkieTalkie", "PocketWalkieTalkie"));
        StockItems.Add(StockItem("Toilet paper", 21, 0, .05f, typeof(PhysicsProp), "GrabToiletPaper", "DropToiletPaper", null, null));
    }

    /// <summary>The host starts the session, loads the ship and spawns a player for each client.</summary>
    public static void Host()
    {
        NetworkManager manager = NetworkManager.Singleton;
        manager.StartHost();
        LoadShip();
        GameRpc.Register(manager);
        foreach (ulong client in manager.ConnectedClientsIds) SpawnPlayer(client);
        manager.OnClientConnectedCallback += SpawnPlayer;
    }

    /// <summary>A client loads the ship and connects; the host's objects arrive as spawns.</summary>
    public static void Join()
    {
        LoadShip();
        NetworkManager manager = NetworkManager.Singleton;
        manager.StartClient();
        GameRpc.Register(manager);
    }

    public static bool Connected => NetworkManager.Singleton && NetworkManager.Singleton.IsConnectedClient && LocalPlayer;
    private static PlayerControllerB LocalPlayer => GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;

    private static void SpawnPlayer(ulong client)
    {
        if (client != NetworkManager.ServerClientId) GameRpc.SyncHeld(client);
        GameObject player = UnityEngine.Object.Instantiate(playerPrefab, new Vector3(client * 1.5f, 0, 0), Quaternion.identity);
        player.GetComponent<NetworkObject>().SpawnAsPlayerObject(client);
    }

    /// <summary>
    /// Unity's SceneManager.LoadScene takes no callback, unlike this call, which is given
    /// BuildShip.
    /// </summary>
    private static void LoadShip() => SceneManager.LoadScene("SampleSceneRelay", BuildShip);

    private static void Wall(string name, Vector3 center, Vector3 size, string layer)
    {
        var wall = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        wall.transform.position = center;
        wall.AddComponent<BoxCollider>().size = size;
    }

    /// <summary>The ship lands: the moon scene, with a wall outside, loads beside the ship.</summary>
    internal static void Landed()
    {
        if (!StartOfRound.Instance.inShipPhase) return;
        StartOfRound.Instance.inShipPhase = false;
        SceneManager.LoadScene("Level1Experimentation", () => Wall("Rock wall", new Vector3(20, 3, 30), new Vector3(.5f, 6, 24), "Colliders"), LoadSceneMode.Additive);
    }

    /// <summary>The ship takes off with everyone aboard, leaves the moon and is ready to land again.</summary>
    internal static void Orbited()
    {
        if (StartOfRound.Instance.inShipPhase) return;
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts) player.MoveTo(new Vector3(player.actualClientId * 1.5f, 0, 0));
        SceneManager.UnloadSceneAsync("Level1Experimentation");
        StartOfRound.Instance.SetShipReadyToLand();
    }

    private static void BuildShip()
    {
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        round.allItemsList.itemsList.AddRange(StockItems);
        foreach (string clip in new[] { "PaperTurn1", "PaperTurn2" }) Clip(clip, .4f);
        var terminal = new GameObject("Terminal").AddComponent<Terminal>();
        terminal.buyableItemsList = StockItems.Where(item => item.creditsWorth > 0).ToArray();
        foreach (Item item in terminal.buyableItemsList)
            terminal.buyableItemInfo.Add(new TerminalNode { displayText = item.itemName.ToUpperInvariant() + "\n\n" });
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        new GameObject("ShipBuildModeManager").AddComponent<ShipBuildModeManager>();
        new GameObject("EventSystem").AddComponent<EventSystem>();
        BuildHud();
        var quickMenu = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
        quickMenu.menuContainer = new GameObject("MenuContainer");
        quickMenu.menuContainer.transform.SetParent(quickMenu.transform, false);
        new GameObject("KeybindsPanel").AddComponent<KepRemapPanel>().transform.SetParent(quickMenu.menuContainer.transform, false);
        quickMenu.menuContainer.transform.Find("KeybindsPanel").gameObject.SetActive(false);
        quickMenu.menuContainer.SetActive(false);
        new GameObject("PlayerSettings").AddComponent<IngamePlayerSettings>();
        quickMenu.keybindsPanel = quickMenu.menuContainer.GetComponentInChildren<KepRemapPanel>(true);
        foreach (float side in new[] { -1f, 1f })
        {
            Wall("Ship wall", new Vector3(6.2f * side, 2.5f, 0), new Vector3(.4f, 5, 16.8f), "Room");
            Wall("Ship wall", new Vector3(0, 2.5f, 8.2f * side), new Vector3(12.8f, 5, .4f), "Room");
        }
        Wall("Ship partition", new Vector3(3, 2, 0), new Vector3(.2f, 4, 16), "Room");
        var fog = ScriptableObject.CreateInstance<Fog>();
        var profile = ScriptableObject.CreateInstance<VolumeProfile>();
        profile.name = "SkyAndFogSettings";
        profile.components.Add(fog);
        new GameObject("Sky and Fog Global Volume").AddComponent<Volume>().sharedProfile = profile;
    }

    private static void BuildHud()
    {
        var hud = new GameObject("HUDManager").AddComponent<HUDManager>();
        var canvas = new GameObject("Systems/UI/Canvas", typeof(RectTransform)).AddComponent<Canvas>();
        var root = (RectTransform)canvas.transform;
        root.pivot = new Vector2(.5f, .5f);
        root.sizeDelta = new Vector2(1920, 1080);
        root.anchoredPosition = new Vector2(960, 540);
        RectTransform Rect(Transform parent, string name, Vector2 anchor, Vector2 position, Vector2 size)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = anchor;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }
        RectTransform inventory = Rect(root, "Inventory", new Vector2(.5f, 0), new Vector2(0, 60), new Vector2(420, 100));
        hud.Inventory = new HUDElement { canvasGroup = inventory.gameObject.AddComponent<CanvasGroup>(), targetAlpha = .13f };
        hud.itemSlotIconFrames = new Image[4];
        hud.itemSlotIcons = new Image[4];
        for (int slot = 0; slot < 4; slot++)
        {
            RectTransform frame = Rect(inventory, "Slot" + slot, new Vector2(.5f, .5f), new Vector2((slot - 1.5f) * 90, 0), new Vector2(76, 76));
            hud.itemSlotIconFrames[slot] = frame.gameObject.AddComponent<Image>();
            RectTransform icon = Rect(frame, "Icon", new Vector2(.5f, .5f), Vector2.zero, new Vector2(60, 60));
            hud.itemSlotIcons[slot] = icon.gameObject.AddComponent<Image>();
            hud.itemSlotIcons[slot].enabled = false;
        }
        var belt = Rect(root, "BeltBagUI", new Vector2(.5f, .5f), Vector2.zero, new Vector2(300, 80)).gameObject.AddComponent<BeltBagInventoryUI>();
        belt.inventorySlots = new[] { Rect(belt.transform, "BeltSlot", new Vector2(.5f, .5f), Vector2.zero, new Vector2(70, 70)).gameObject.AddComponent<Image>() };
        belt.gameObject.SetActive(false);
        hud.controlTipLines = Enumerable.Range(0, 4).Select(line =>
            Rect(root, "ControlTip" + line, new Vector2(1, 1), new Vector2(-200, -40 - line * 30), new Vector2(360, 28)).gameObject.AddComponent<TextMeshProUGUI>()).ToArray();
        hud.cursorIcon = Rect(root, "CursorIcon", new Vector2(.5f, .5f), Vector2.zero, new Vector2(24, 24)).gameObject.AddComponent<Image>();
        hud.cursorTip = Rect(root, "CursorTip", new Vector2(.5f, .5f), new Vector2(0, -40), new Vector2(300, 28)).gameObject.AddComponent<TextMeshProUGUI>();
        hud.sprintMeterUI = Rect(root, "SprintMeter", new Vector2(0, 1), new Vector2(90, -90), new Vector2(120, 120)).gameObject.AddComponent<Image>();
        hud.sprintMeterUI.type = Image.Type.Filled;
        hud.weightCounter = Rect(root, "WeightCounter", new Vector2(0, 1), new Vector2(90, -170), new Vector2(120, 30)).gameObject.AddComponent<TextMeshProUGUI>();
        hud.weightCounter.text = "0 lb";
        foreach (Transform part in root.GetComponentsInChildren<Transform>(true)) HudParts.Add(part.gameObject);
        hud.handOpenCursorTex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "HandOpen" };
        hud.handClosedCursorTex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "HandClosed" };
    }

    private static AudioClip Clip(string name, float seconds)
    {
        return name == null ? null : AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);
    }

    private static Item StockItem(string name, int id, int price, float weight, Type prop, string grab, string drop, string toss, string pocket)
    {
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = name;
        item.itemId = id; item.creditsWorth = price; item.weight = 1 + weight;
        item.grabSFX = Clip(grab, .3f); item.dropSFX = Clip(drop, .3f); item.throwSFX = Clip(toss, .3f); item.pocketSFX = Clip(pocket, .2f);
        item.toolTips = new string[0];
        var prefab = new GameObject(name) { asset = true };
        prefab.AddComponent<NetworkObject>();
        prefab.AddComponent<AudioSource>();
        prefab.AddComponent<BoxCollider>().size = new Vector3(.1f, .2f, .1f);
        var grabbable = (GrabbableObject)prefab.AddComponent(prop);
        grabbable.itemProperties = item;
        grabbable.propColliders = prefab.GetComponents<Collider>();
        item.spawnPrefab = prefab;
        NetworkManager.RegisterPrefab(prefab);
        return item;
    }

    private static InputActionAsset StockActions()
    {
        InputActionAsset asset = ScriptableObject.CreateInstance<InputActionAsset>();
        asset.name = "InputActions";
        InputActionMap movement = asset.AddActionMap("Movement");
        foreach (string name in new[] { "Move", "Sprint", "Jump", "Crouch", "Interact", "ScrollMouse", "UseUtilitySlot", "OpenMenu" })
            movement.AddAction(name, InputActionType.Button, name switch
            {
                "Sprint" => "<Keyboard>/leftShift", "Jump" => "<Keyboard>/space", "Crouch" => "<Keyboard>/leftCtrl",
                "Interact" => "<Keyboard>/e", "OpenMenu" => "<Keyboard>/escape", _ => null,
            });
        movement.AddAction("ActivateItem", InputActionType.Button, "<Mouse>/leftButton").AddBinding("<Gamepad>/rightTrigger");
        movement.AddAction("Discard", InputActionType.Button, "<Keyboard>/g").AddBinding("<Gamepad>/buttonEast");
        return asset;
    }

    /// <summary>The player object: body with a right hand, head, and the camera with the first-person hand.</summary>
    private static GameObject PlayerPrefab()
    {
        var player = new GameObject("Player") { asset = true };
        player.AddComponent<NetworkObject>();
        var controller = player.AddComponent<PlayerControllerB>();
        controller.itemAudio = player.AddComponent<AudioSource>();
        controller.playerBodyAnimator = player.AddComponent<Animator>();
        Transform Child(Transform parent, string name, Vector3 position)
        {
            var child = new GameObject(name).transform;
            child.SetParent(parent, false);
            child.localPosition = position;
            return child;
        }
        Transform Hand(Transform parent, Vector3 position, string holder)
        {
            Transform hand = Child(parent, "hand.R", position);
            for (int finger = 1; finger <= 3; finger++)
            {
                Transform root = Child(hand, $"finger{finger}.R", new Vector3(.03f - finger * .015f, 0, .03f));
                Transform joint = Child(root, $"finger{finger}.R.001", new Vector3(0, 0, .02f));
                Child(joint, $"finger{finger}.R.001_end", new Vector3(0, 0, .04f));
            }
            return Child(hand, holder, new Vector3(0, 0, .05f));
        }
        controller.serverItemHolder = Hand(Child(player.transform, "ScavengerModel", Vector3.zero), new Vector3(.25f, 1.1f, .3f), "ServerItemHolder");
        controller.playerGlobalHead = Child(player.transform, "PlayerGlobalHead", new Vector3(0, 1.6f, 0));
        controller.headCostumeContainer = Child(controller.playerGlobalHead, "HeadCostumeContainer", Vector3.zero);
        Transform camera = Child(player.transform, "MainCamera", new Vector3(0, 1.6f, 0));
        controller.gameplayCamera = camera.gameObject.AddComponent<Camera>();
        camera.gameObject.AddComponent<HDAdditionalCameraData>();
        controller.localItemHolder = Hand(Child(camera, "ScavengerArms", Vector3.zero), new Vector3(.2f, -.3f, .4f), "LocalItemHolder");
        return player;
    }

    /// <summary>Runs one of the player's commands on this peer and returns what it shows.</summary>
    public static string Run(string line)
    {
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return string.Empty;
        PlayerControllerB player = LocalPlayer;
        string rest = string.Join(" ", words.Skip(1));
        switch (words[0])
        {
            case "state": return State();
            case "buy":
                Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                int index = Array.FindIndex(terminal.buyableItemsList, item => string.Equals(item.itemName, rest, StringComparison.OrdinalIgnoreCase));
                if (index < 0) return "The terminal has no item named " + rest;
                GameRpc.ToServer(player, GameRpc.Buy, (ulong)index);
                return $"Ordered {terminal.buyableItemsList[index].itemName}";
            case "grab":
                if (!player.AimAt(rest)) return "No " + rest + " to grab";
                player.BeginGrabObject();
                return "Grabbing " + rest;
            case "slot": player.SwitchItemSlot(int.Parse(words[1], CultureInfo.InvariantCulture)); return "Slot " + words[1];
            // The Input System's Keyboard has no SetButton; in Unity, key state changes only
            // through device input events.
            case "press": Keyboard.current.SetButton(words[1], true); return "Pressed " + words[1];
            case "release": Keyboard.current.SetButton(words[1], false); return "Released " + words[1];
            case "mouse": Mouse.current.MoveTo(new Vector2(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture))); return "Mouse at " + rest;
            case "down": Mouse.current.SetButton("leftButton", true); return "Mouse down";
            case "up": Mouse.current.SetButton("leftButton", false); return "Mouse up";
            case "focus": EngineLoop.Focus(words[1] == "on"); return "Focus " + words[1];
            case "die": player.KillPlayer(); return "Dying";
            case "move":
                var to = new Vector3(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture), float.Parse(words[3], CultureInfo.InvariantCulture));
                GameRpc.ToServer(player, GameRpc.Move, to.Bits());
                return "Moving to " + rest;
            case "land" or "orbit":
                if (!NetworkManager.Singleton.IsServer) return "Only the host pulls the ship's lever";
                GameRpc.ToClients(player, words[0] == "land" ? GameRpc.Land : GameRpc.Orbit);
                return words[0] == "land" ? "Landing" : "Going back to orbit";
            case "save": return Save();
            case "load": return Load();
            case "menu":
                if (player.quickMenuManager.isMenuOpen) player.quickMenuManager.CloseQuickMenu();
                else player.quickMenuManager.OpenQuickMenu();
                return "Quick menu " + (player.quickMenuManager.isMenuOpen ? "open" : "closed");
            case "keybinds":
                if (!player.quickMenuManager.isMenuOpen) return "Open the quick menu first";
                player.quickMenuManager.keybindsPanel.gameObject.SetActive(true);
                return "Keybinds panel open";
            case "rebind":
                InputAction action = InputActionAsset.All.Select(asset => asset.FindAction(words[1])).FirstOrDefault(found => found != null);
                if (action == null) return "No action " + words[1];
                action.ApplyBindingOverride(0, words[2]);
                UnityEngine.Object.FindObjectOfType<IngamePlayerSettings>()?.SaveChangedSettings();
                return $"{action.name} bound to {action.GetBindingDisplayString(0)}";
            case "controller": StartOfRound.Instance.localPlayerUsingController = words[1] == "on"; return "Controller " + words[1];
            case "leave": NetworkManager.Singleton.Shutdown(); return "Left the game";
            default: return "Unknown command: " + line;
        }
    }

    /// <summary>The host writes the ship's items; an item whose kind keeps a value saves it too.</summary>
    private static string Save()
    {
        if (!NetworkManager.Singleton.IsServer) return "Only the host saves";
        var lines = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(item => item.IsSpawned && (item.isInShipRoom || item.isInElevator))
            .Select(item => string.Join(" ", item.itemProperties.itemId, item.transform.position.x, item.transform.position.y, item.transform.position.z,
                item.itemProperties.saveItemVariable ? item.GetItemDataToSave() : 0)).ToArray();
        File.WriteAllLines(saveFile, lines);
        return $"Saved {lines.Length} items";
    }

    /// <summary>The host spawns the saved items in the ship and hands each its saved value.</summary>
    private static string Load()
    {
        if (!NetworkManager.Singleton.IsServer || !File.Exists(saveFile)) return "Nothing to load";
        int count = 0;
        foreach (string line in File.ReadAllLines(saveFile))
        {
            int[] id = { int.Parse(line.Split(' ')[0], CultureInfo.InvariantCulture) };
            float[] p = line.Split(' ').Skip(1).Take(3).Select(part => float.Parse(part, CultureInfo.InvariantCulture)).ToArray();
            Item item = StartOfRound.Instance.allItemsList.itemsList.Find(known => known.itemId == id[0]);
            if (!item) continue;
            GameObject loaded = UnityEngine.Object.Instantiate(item.spawnPrefab, new Vector3(p[0], p[1], p[2]), Quaternion.Euler(item.restingRotation));
            var grabbable = loaded.GetComponent<GrabbableObject>();
            grabbable.isInShipRoom = grabbable.isInElevator = true;
            loaded.GetComponent<NetworkObject>().Spawn();
            if (item.saveItemVariable) grabbable.LoadItemSaveData(int.Parse(line.Split(' ')[4], CultureInfo.InvariantCulture));
            count++;
        }
        return $"Loaded {count} items";
    }

    internal static void BuyServer(PlayerControllerB buyer, int index)
    {
        Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        if ((uint)index >= terminal.buyableItemsList.Length) return;
        Item item = terminal.buyableItemsList[index];
        if (terminal.groupCredits < item.creditsWorth) return;
        terminal.groupCredits -= item.creditsWorth;
        Vector3 beside = buyer.transform.position + buyer.transform.right * .5f + Vector3.up * item.verticalOffset;
        GameObject bought = UnityEngine.Object.Instantiate(item.spawnPrefab, beside, Quaternion.Euler(item.restingRotation));
        bought.GetComponent<GrabbableObject>().isInShipRoom = bought.GetComponent<GrabbableObject>().isInElevator = true;
        bought.GetComponent<NetworkObject>().Spawn();
        GameRpc.ToClients(buyer, GameRpc.Bought, (ulong)terminal.groupCredits);
    }

    /// <summary>What the local player would see, as text.</summary>
    public static string State()
    {
        var text = new StringBuilder();
        PlayerControllerB player = LocalPlayer;
        HUDManager hud = HUDManager.Instance;
        Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (!player) return "no local player";
        text.AppendLine($"player {player.actualClientId}: health={player.health} dead={player.isPlayerDead} stamina={player.sprintMeter:F2} weight={hud.weightCounter.text}");
        text.AppendLine("hotbar: " + string.Join(" | ", player.ItemSlots.Select((item, slot) =>
            $"[{slot}{(slot == player.currentItemSlot ? "*" : "")}] {(item ? item.itemProperties.itemName : "-")}{(hud.itemSlotIcons[slot].enabled ? " (icon)" : "")}")));
        GrabbableObject held = player.currentlyHeldObjectServer;
        text.AppendLine("held: " + (held ? $"{held.itemProperties.itemName} at {held.transform.position:F3}" : "-"));
        text.AppendLine("tips: " + string.Join(" | ", hud.controlTipLines.Select(line => string.IsNullOrEmpty(line.text) ? "-" : line.text)));
        text.AppendLine($"credits: {terminal.groupCredits}");
        text.AppendLine("store: " + string.Join(" | ", terminal.buyableItemsList.Select((item, i) =>
            $"{item.itemName} {item.creditsWorth} credits \"{terminal.buyableItemInfo[i]?.displayText?.Replace("\n", "\\n")}\"")));
        text.AppendLine("items: " + string.Join(" | ", UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(item => item.IsSpawned).Select(item =>
            $"{item.itemProperties.itemName}#{item.NetworkObjectId} held={item.isHeld} pocketed={item.isPocketed} by={(item.playerHeldBy ? item.playerHeldBy.actualClientId.ToString() : "-")} grab={Label(item.itemProperties.grabSFX)}/{Label(item.itemProperties.throwSFX)}/{Label(item.itemProperties.dropSFX)} {Describe(item.NetworkObject).Split(' ', 2).Last()}")));
        text.AppendLine($"cursor: {Cursor.lockState}{(Cursor.visible ? " visible" : "")} inventory alpha={hud.Inventory.canvasGroup.alpha:F2} special menu={player.inSpecialMenu}");
        text.AppendLine("hotbar on screen: " + string.Join(" | ", hud.itemSlotIconFrames.Select(frame => $"{frame.name} at {ScreenCenter(frame)}")));
        var ui = hud.itemSlotIconFrames[0].GetComponentInParent<Canvas>().GetComponentsInChildren<Graphic>()
            .Where(graphic => !HudParts.Contains(graphic.gameObject)).Select(graphic => $"{graphic.name} at {ScreenCenter(graphic)}{(graphic.enabled ? "" : " hidden")}");
        text.AppendLine("ui: " + (ui.Any() ? string.Join(" | ", ui) : "-"));
        text.AppendLine($"ship: {(StartOfRound.Instance.inShipPhase ? "in orbit" : "landed")}, player at {player.transform.position:F1}{(player.isInHangarShipRoom ? " in the ship" : "")}{(player.isInsideFactory ? " in the facility" : "")}, quick menu {(player.quickMenuManager.isMenuOpen ? "open" : "closed")}");
        text.AppendLine("actions: " + string.Join(", ", InputSystem.actions.actionMaps.SelectMany(map => map.actions).Select(a => a.name + (a.enabled ? "+" : "-"))));
        text.AppendLine("lights: " + Join(UnityEngine.Object.FindObjectsOfType<Light>().Select(light => $"{light.name} intensity={light.intensity:F2}")));
        text.AppendLine("particles: " + Join(UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Where(p => p.particleCount > 0).Select(p => $"{p.name}={p.particleCount}")));
        text.AppendLine("worn: " + Join(StartOfRound.Instance.allPlayerScripts.SelectMany(p => Worn(p))));
        text.AppendLine("network: " + Join(NetworkManager.Singleton.SpawnManager.SpawnedObjects.Values
            .Where(o => !o.GetComponent<GrabbableObject>() && !o.GetComponent<PlayerControllerB>()).Select(Describe)));
        text.AppendLine("fog volumes: " + Join(UnityEngine.Object.FindObjectsOfType<LocalVolumetricFog>().Select(f =>
            $"{f.name} at {f.transform.position:F1} size {f.parameters.size:F1} meanFreePath={f.parameters.meanFreePath:F2}")));
        // HDRP's HDRenderPipeline has no Current with a LastFrame.
        text.AppendLine("camera fog: " + HDRenderPipeline.Current.LastFrame);
        // Unity's AudioSource keeps no Started list; clearing it after reading makes each State
        // report only the sounds since the previous call.
        text.AppendLine("sounds: " + (AudioSource.Started.Count == 0 ? "-" : string.Join(" | ", AudioSource.Started)));
        AudioSource.Started.Clear();
        return text.ToString();
    }

    /// <summary>The middle of what a graphic draws, in screen pixels.</summary>
    private static string ScreenCenter(Graphic graphic)
    {
        VertexHelper mesh = graphic.BuildMesh();
        if (mesh.currentVertCount == 0) return "-";
        var bounds = new Bounds(graphic.transform.TransformPoint(mesh.Vertices[0].position), Vector3.zero);
        foreach (UIVertex vertex in mesh.Vertices) bounds.Encapsulate(graphic.transform.TransformPoint(vertex.position));
        string fill = graphic is Image { type: Image.Type.Filled } image ? $" fill {image.fillAmount:F2}" : "";
        return $"({bounds.center.x:F0}, {bounds.center.y:F0}) size {bounds.size.x:F0}x{bounds.size.y:F0}{fill}";
    }

    private static string Join(IEnumerable<string> parts) => parts.Any() ? string.Join(" | ", parts) : "-";

    /// <summary>What a player carries on the head or camera that the player object did not come with.</summary>
    private static IEnumerable<string> Worn(PlayerControllerB player)
    {
        var own = new HashSet<string>(playerPrefab.GetComponentsInChildren<Transform>(true).Select(t => t.name));
        foreach (Transform part in new[] { player.gameplayCamera.transform, player.headCostumeContainer, player.playerGlobalHead })
            foreach (Transform child in part)
                if (!own.Contains(child.name) && child.gameObject.activeSelf)
                    yield return $"player {player.actualClientId}: {child.name} [" + string.Join(", ", child.GetComponentsInChildren<Transform>().Skip(1)
                        .Where(t => t.parent == child).Select(t => $"{t.name} {t.localScale.y:F3}")) + "]";
    }

    /// <summary>A spawned object's replicated values, as a network inspector shows them.</summary>
    private static string Describe(NetworkObject network)
    {
        var values = network.Behaviours.SelectMany(behaviour => behaviour.Variables).Select(variable =>
        {
            object value = variable.GetType().GetProperty("Value").GetValue(variable);
            var fields = value.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            return fields.Length == 0 || value.GetType().IsPrimitive ? $"{variable.Name}={value}"
                : variable.Name + "{" + string.Join(" ", fields.Select(f => $"{f.Name}={(f.GetValue(value) is float x ? x.ToString("F3", CultureInfo.InvariantCulture) : f.GetValue(value))}")) + "}";
        });
        return $"{network.name}#{network.NetworkObjectId} " + string.Join(" ", values);
    }

    private static string Label(AudioClip clip) => clip ? clip.name : "none";
}
