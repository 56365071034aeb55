// Stand-in for the host game's item types: Item, AllItemsList, GrabbableObject, PhysicsProp,
// WalkieTalkie. Held items follow their holder; dropped items fall to the floor and play their drop sound.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public int itemId, creditsWorth, highestSalePercentage = 80;
    public bool isScrap, requiresBattery, itemSpawnsOnGround, canBeGrabbedBeforeGameStart, disallowUtilitySlot, canBeInspected, saveItemVariable;
    public float weight = 1, verticalOffset;
    public Sprite itemIcon;
    public string grabAnim;
    public string[] toolTips;
    public Mesh[] meshVariants;
    public Material[] materialVariants;
    public Vector3 positionOffset, rotationOffset, restingRotation;
    public GameObject spawnPrefab;
    public AudioClip grabSFX, dropSFX, throwSFX, pocketSFX;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new();
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, grabbableToEnemies = true, isHeld, isPocketed, heldByPlayerOnServer, isInFactory, hasBeenHeld,
        itemUsedUp, hasHitGround = true, isInShipRoom, isInElevator;
    public int floorYRot;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public Rigidbody propBody;
    public Collider[] propColliders;
    public MeshRenderer mainObjectRenderer;
    public float fallTime = 1;
    public Vector3 startFallingPosition, targetFloorPosition;

    /// <summary>
    /// Start does nothing in this stub, so propColliders, propBody and mainObjectRenderer keep only
    /// what was assigned beforehand; the game's Start sets up the item's components and starting
    /// state itself.
    /// </summary>
    public virtual void Start() { }
    public virtual void Update()
    {
        // A dropped item falls to its floor position over a quarter second, then lands.
        if (isHeld || fallTime >= 1) return;
        fallTime = Mathf.Min(1, fallTime + Time.deltaTime * 4);
        transform.position = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        if (fallTime >= 1) PlayDropSFX();
    }

    /// <summary>A held item sits on its holder with the item's offsets.</summary>
    public virtual void LateUpdate()
    {
        if (!parentObject) return;
        transform.rotation = parentObject.rotation * Quaternion.Euler(itemProperties.rotationOffset);
        transform.position = parentObject.position + parentObject.rotation * itemProperties.positionOffset;
    }

    public virtual void EquipItem() { isPocketed = false; EnableItemMeshes(true); }
    public virtual void PocketItem() { isPocketed = true; EnableItemMeshes(false); }
    public virtual void DiscardItem() { }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual int GetItemDataToSave() => 0;
    public virtual void LoadItemSaveData(int saveData) { }

    public virtual void SetControlTipsForItem()
    {
        if (HUDManager.Instance) HUDManager.Instance.ChangeControlTipMultiple(itemProperties.toolTips);
    }

    public virtual void PlayDropSFX()
    {
        if (itemProperties.dropSFX && TryGetComponent(out AudioSource audio)) audio.PlayOneShot(itemProperties.dropSFX);
        hasHitGround = true;
    }

    public void EnablePhysics(bool enable)
    {
        foreach (Collider collider in propColliders ?? new Collider[0]) if (collider) collider.enabled = enable;
        if (propBody) propBody.isKinematic = true;
    }

    public virtual void EnableItemMeshes(bool enable)
    {
        foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>(true)) renderer.enabled = enable;
    }

    /// <summary>Lets go of the item where its holder stands; it falls from there.</summary>
    internal void Drop(Vector3 floor)
    {
        parentObject = null; playerHeldBy = null;
        isHeld = isPocketed = heldByPlayerOnServer = false;
        startFallingPosition = transform.position;
        targetFloorPosition = floor + Vector3.up * itemProperties.verticalOffset;
        transform.rotation = Quaternion.Euler(itemProperties.restingRotation);
        fallTime = 0; hasHitGround = false;
        EnablePhysics(true);
        EnableItemMeshes(true);
    }
}

public class PhysicsProp : GrabbableObject { }

public class WalkieTalkie : GrabbableObject { }
