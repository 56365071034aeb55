/*
 * Builds the cigarette item definition and its network prefab in code, then registers it with
 * LethalLib and returns the definition. The prefab root carries the collider, the kinematic
 * rigidbody, a 3D audio source and the CigaretteProp, while the imported mesh sits under it as a
 * scaled child. The prop and the item are linked both ways, through itemProperties and
 * spawnPrefab.
 */
using LethalLib.Modules;
using LethalSmoking.Assets;
using Unity.Netcode;
using UnityEngine;

namespace LethalSmoking.Items;

internal static class CigaretteRegistration
{
    internal static Item Register(ItemAssets assets)
    {
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = "landenia.lethalsmoking.cigarette";
        item.itemName = "Cibarka";
        item.itemId = 5001986;
        item.itemIcon = assets.CigaretteIcon;
        item.itemSpawnsOnGround = true;
        item.canBeGrabbedBeforeGameStart = true;
        item.disallowUtilitySlot = true;
        item.weight = 1f;
        item.grabAnim = "";
        item.toolTips = [];
        item.meshVariants = [];
        item.materialVariants = [];
        item.positionOffset = new(0.05401f, 0.16943f, 0.0973f);
        item.rotationOffset = new(58.19f, 324.83f, 310.34f);
        item.restingRotation = new(90f, 0f, 0f);
        GameObject root = NetworkPrefabs.CreateNetworkPrefab("ralreria.lethalsmoking.cigarette.v1");
        // Netcode will not replicate parent changes of this object automatically.
        root.GetComponent<NetworkObject>().AutoObjectParentSync = false;
        GameObject mesh = Object.Instantiate(assets.Cigarette, root.transform);
        mesh.transform.localScale = Vector3.one * 2.25f;
        // Mesh and collider share the 2.25 scale: the mesh is lowered by half its scaled length,
        // 0.081 × 2.25 = 0.18225, so 0.091125, the same half-height that the box below spans
        // around the root.
        mesh.transform.localPosition = Vector3.down * ((0.081f * 2.25f) * 0.5f);
        BoxCollider collider = root.AddComponent<BoxCollider>();
        collider.size = new(0.0078f, 0.081f, 0.0078f);
        collider.size *= 2.25f;
        // Half of the scaled box depth: 0.0078 × 2.25 = 0.01755, giving 0.008775.
        item.verticalOffset = collider.size.z * 0.5f;
        int layer = LayerMask.NameToLayer("Props");
        // Passing true also reaches inactive children, so every part of the prefab ends up on the
        // Props layer.
        foreach (Transform child in root.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = layer;
        root.tag = "PhysicsProp";
        Rigidbody rigidbody = root.AddComponent<Rigidbody>();
        rigidbody.useGravity = false;
        rigidbody.isKinematic = true;
        AudioSource audio = root.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.spatialBlend = 1f;
        CigaretteProp prop = root.AddComponent<CigaretteProp>();
        prop.itemProperties = item;
        prop.grabbable = true;
        prop.grabbableToEnemies = true;
        prop.floorYRot = -1;
        prop.propBody = rigidbody;
        prop.propColliders = new Collider[] { collider };
        prop.mainObjectRenderer = mesh.GetComponentInChildren<MeshRenderer>();
        item.spawnPrefab = root;
        LethalLib.Modules.Items.RegisterItem(item);
        return item;
    }
}
