/*
 * Builds the pack's Item definition and network prefab at runtime and registers it as a LethalLib
 * shop item costing Price credits. The bundle's pack model is placed under a LethalLib network
 * prefab, scaled, and shifted so its collider centre sits at the prefab origin. A scaled collider
 * on the root replaces the model's own. The root also gets a kinematic rigidbody, a 3D audio
 * source, and a PackProp wired to the item, collider and renderer. Loaded ItemAssets are needed,
 * and it throws if the Props layer or the NetworkObject is missing.
 */
using LethalLib.Modules;
using LethalSmoking.Assets;
using Unity.Netcode;
using UnityEngine;

namespace LethalSmoking.Items;

internal static class PackRegistration
{
    internal const int Price = 30;
    /// <summary>
    /// Applied together to the model scale, its offset and the root collider size.
    /// </summary>
    private const float PackScale = 2.25f;

    internal static Item Register(ItemAssets assets)
    {
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = "landenia.lethalsmoking.marlboro_red";
        item.itemId = 5001985;
        item.itemName = "Cibarettes";
        item.creditsWorth = Price;
        item.highestSalePercentage = 0;
        item.isScrap = false;
        item.requiresBattery = false;
        item.itemSpawnsOnGround = true;
        item.canBeGrabbedBeforeGameStart = true;
        item.weight = 1.0476191f;
        item.disallowUtilitySlot = false;
        item.canBeInspected = false;
        item.saveItemVariable = true;
        item.itemIcon = assets.Icon;
        item.grabAnim = string.Empty;
        item.toolTips = new[] { "Open pack : [LMB]" };
        item.meshVariants = new Mesh[0];
        item.materialVariants = new Material[0];

        // Adds a half turn about Y in the base pose's local frame before the result is stored as
        // Euler angles.
        Quaternion pose = Quaternion.Euler(1.85f, 184.72f, 100.03f) * Quaternion.AngleAxis(
            180f,
            Vector3.up
        );
        item.rotationOffset = pose.eulerAngles;
        item.positionOffset = new Vector3(0.07372f, 0.0365f, -0.00064f);
        item.restingRotation = new Vector3(90f, 0f, 0f);

        int gameLayer = LayerMask.NameToLayer("Props");
        if (gameLayer < 0) throw new System.InvalidOperationException("Game layer Props not found");

        GameObject prefab = NetworkPrefabs.CreateNetworkPrefab("ralreria.lethalsmoking.pack.v1");
        NetworkObject network = prefab.GetComponent<NetworkObject>();
        if (!network)
            throw new System.InvalidOperationException("LethalLib did not create a NetworkObject for the pack");
        // Netcode will not replicate reparenting of this object automatically.
        network.AutoObjectParentSync = false;

        GameObject model = Object.Instantiate(assets.Pack, prefab.transform, false);
        BoxCollider modelCollider = model.GetComponent<BoxCollider>();
        BoxCollider collider = prefab.AddComponent<BoxCollider>();
        model.transform.localScale = Vector3.one * PackScale;
        // Example: a collider centre of (0, 0.01, 0) moves the model to (0, -0.0225, 0), putting
        // that centre on the origin.
        model.transform.localPosition = -modelCollider.center * PackScale;
        collider.size = modelCollider.size * PackScale;
        // Half the scaled collider's z depth.
        item.verticalOffset = collider.size.z * 0.5f;
        // Removed at once so only the root collider remains on the prefab.
        Object.DestroyImmediate(modelCollider);

        prefab.layer = gameLayer;
        prefab.tag = "PhysicsProp";
        // The true argument includes inactive children, so every part of the model gets the Props
        // layer.
        foreach (Transform child in model.GetComponentsInChildren<Transform>(true))
            child.gameObject.layer = gameLayer;

        Rigidbody rigidbody = prefab.AddComponent<Rigidbody>();
        rigidbody.isKinematic = true;
        rigidbody.useGravity = false;
        AudioSource audio = prefab.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.spatialBlend = 1f;

        PackProp pack = prefab.AddComponent<PackProp>();
        pack.CheckVisuals();
        pack.itemProperties = item;
        pack.grabbable = true;
        pack.grabbableToEnemies = true;
        pack.floorYRot = -1;
        pack.propBody = rigidbody;
        pack.propColliders = new[] { collider };
        pack.mainObjectRenderer = model.GetComponentInChildren<MeshRenderer>();
        // Links the Item to the prefab it spawns, matching pack.itemProperties above.
        item.spawnPrefab = prefab;

        TerminalNode infoNode = ScriptableObject.CreateInstance<TerminalNode>();
        infoNode.name = "LethalSmoking_CibarettesInfo";
        infoNode.clearPreviousText = true;
        infoNode.displayText = "CIBARETTES\nA fresh red-and-white pack containing five filter cigarettes.\n\n";
        LethalLib.Modules.Items.RegisterShopItem(item, null, null, infoNode, Price);
        return item;
    }
}
