// Stand-in for the game's items (global namespace): Item, the character's hands (CharacterItems)
// and inventory (CharacterPlayer, ItemSlot), the rescue hook, and the item parts the plug-in reads.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>An item: its id in the ItemDatabase and the character holding it, if any.</summary>
public partial class Item : MonoBehaviour
{
    public ushort itemID;
    public Character holderCharacter;
}

/// <summary>What a character holds in its hands.</summary>
public partial class CharacterItems : MonoBehaviour
{
    public Character character;

    /// <summary>
    /// Makes a copy of the ItemDatabase item whose GameObject has that name and puts it in the
    /// character's hand. Returns the copy, or null when no item has that name.
    /// </summary>
    public Item SpawnItemInHand(string itemName)
    {
        foreach (Item prefab in ItemDatabase.Instance.itemLookup.Values)
        {
            if (prefab == null || prefab.gameObject.name != itemName)
            {
                continue;
            }
            Rigidbody hand = character.GetBodypartRig(BodypartType.Hand_L);
            Vector3 position = hand != null ? hand.position : character.Center;
            GameObject copy = Instantiate(prefab.gameObject);
            copy.name = itemName;
            copy.transform.position = position;
            Item item = copy.GetComponent<Item>();
            item.holderCharacter = character;
            character.data.currentItem = item;
            return item;
        }
        return null;
    }
}

/// <summary>One place in the inventory.</summary>
[Serializable]
public partial class ItemSlot
{
    public byte itemSlotID;
    /// <summary>The ItemDatabase item in this slot, or null when empty.</summary>
    public Item prefab;

    public ItemSlot(byte itemSlotID)
    {
        this.itemSlotID = itemSlotID;
    }

    public bool IsEmpty()
    {
        return prefab == null;
    }
}

/// <summary>The player behind a character: its inventory.</summary>
public partial class CharacterPlayer : MonoBehaviour
{
    public ItemSlot[] itemSlots = { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2) };

    /// <summary>
    /// Puts the ItemDatabase item with that id in the first empty slot (instanceData is not kept).
    /// Returns false (slot null) when the id is unknown or every slot is full.
    /// </summary>
    public bool AddItem(ushort itemID, object instanceData, out ItemSlot slot)
    {
        slot = null;
        if (!ItemDatabase.Instance.itemLookup.TryGetValue(itemID, out Item prefab) || prefab == null)
        {
            return false;
        }
        foreach (ItemSlot candidate in itemSlots)
        {
            if (candidate.IsEmpty())
            {
                candidate.prefab = prefab;
                slot = candidate;
                return true;
            }
        }
        return false;
    }
}

/// <summary>
/// The rescue hook: Fire aims from the middle of the screen; hitting a character hooks it
/// (RPCA_RescueCharacter), hitting anything else pulls the holder toward it; RPCA_LetGo ends both.
/// </summary>
public partial class RescueHook : MonoBehaviour
{
    public Item item;
    public Character targetPlayer;
    public bool isPulling;
    /// <summary>Where the hook holds, while pulling toward a surface.</summary>
    public Vector3 hitPoint;
    public float curRange = 40f;
    /// <summary>Hits nearer than this count as no hit.</summary>
    public float minRaycastDistance = 1f;
    /// <summary>Firing at a surface leaves the holder limp this long (see Character.Fall) and shakes the camera this much.</summary>
    public float fireFallSeconds = 0.5f;
    public float fireShake = 1f;
    /// <summary>Letting go of a surface blocks wall grabs and makes the holder wobble for these many seconds.</summary>
    public float letGoNoGrabSeconds = 0.5f;
    public float letGoWobbleSeconds = 1.5f;
    /// <summary>Metres per second a hooked player is pulled toward the holder.</summary>
    public float pullSpeed = 8f;

    public PhotonView photonView => GetComponent<PhotonView>();

    private void Awake()
    {
        if (item == null)
        {
            item = GetComponent<Item>();
        }
    }

    /// <summary>Each physics step while a player is hooked, the hook pulls it (AddPullForce).</summary>
    private void FixedUpdate()
    {
        if (isPulling && targetPlayer != null)
        {
            AddPullForce(targetPlayer);
        }
    }

    /// <summary>
    /// The hook's pull on the hooked character for one physics step: it moves pullSpeed × step
    /// toward the holder (characters are moved by placing them, as climbing does).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPullForce(Character character)
    {
        Character holder = item != null ? item.holderCharacter : null;
        if (holder == null)
        {
            return;
        }
        Vector3 feet = StandIn.Characters.Feet(character);
        StandIn.Characters.Place(character, Vector3.MoveTowards(feet, StandIn.Characters.Feet(holder), pullSpeed * Time.fixedDeltaTime));
    }

    /// <summary>The ray through the middle of the screen: from MainCamera forward, else from the holder's head along its look direction.</summary>
    public Ray GetMiddleScreenRay()
    {
        if (MainCamera.instance != null)
        {
            Transform cam = MainCamera.instance.transform;
            return new Ray(cam.position, cam.forward);
        }
        Character holder = item != null ? item.holderCharacter : null;
        if (holder != null)
        {
            return new Ray(holder.GetBodypartRig(BodypartType.Head).position, holder.data.lookDirection_Flat);
        }
        return new Ray(transform.position, transform.forward);
    }

    /// <summary>
    /// The nearest climbable hit along the middle-screen ray within curRange, skipping the holder's
    /// body and items; default when there is none or it is nearer than minRaycastDistance.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public RaycastHit GetHit()
    {
        Ray ray = GetMiddleScreenRay();
        Character holder = item != null ? item.holderCharacter : null;
        RaycastHit best = default;
        foreach (RaycastHit hit in Physics.RaycastAll(ray, curRange, HelperFunctions.GetMask(HelperFunctions.LayerType.Climbable)))
        {
            if (hit.rigidbody != null && hit.rigidbody.TryGetComponent(out Item hitItem) && hitItem.holderCharacter == holder)
            {
                continue;
            }
            if (CharacterRagdoll.TryGetCharacterFromCollider(hit.collider, out Character character) && character == holder)
            {
                continue;
            }
            if (best.collider == null || hit.distance < best.distance)
            {
                best = hit;
            }
        }
        if (best.collider != null && Vector3.Distance(ray.origin, best.point) < minRaycastDistance)
        {
            return default;
        }
        return best;
    }

    /// <summary>
    /// Fires: hooks the character hit (on every client), or starts pulling the holder toward the
    /// point hit, which shakes the camera and leaves the holder limp for fireFallSeconds.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fire()
    {
        RaycastHit hit = GetHit();
        if (hit.collider == null)
        {
            return;
        }
        if (CharacterRagdoll.TryGetCharacterFromCollider(hit.collider, out Character character))
        {
            photonView.RPC("RPCA_RescueCharacter", RpcTarget.All, character.photonView);
            return;
        }
        hitPoint = hit.point;
        targetPlayer = null;
        isPulling = true;
        Character holder = item != null ? item.holderCharacter : null;
        if (holder != null)
        {
            if (holder.IsLocal && GamefeelHandler.instance != null)
            {
                GamefeelHandler.instance.AddPerlinShake(fireShake, 0.3f, 15f);
            }
            holder.Fall(fireFallSeconds);
        }
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_RescueCharacter(PhotonView targetView)
    {
        targetPlayer = targetView != null ? targetView.GetComponent<Character>() : null;
        isPulling = targetPlayer != null;
    }

    /// <summary>Ends the hook. Letting go of a surface blocks the holder's wall grabs and makes it wobble for a while.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_LetGo()
    {
        Character holder = item != null ? item.holderCharacter : null;
        if (isPulling && targetPlayer == null && holder != null)
        {
            holder.refs.climbing.grabBlockedFor = letGoNoGrabSeconds;
            holder.data.wobbleSeconds = letGoWobbleSeconds;
        }
        isPulling = false;
        targetPlayer = null;
    }
}

/// <summary>The banana peel item part: its slip sounds.</summary>
public partial class BananaPeel : MonoBehaviour
{
    public SFX_Instance[] slipSFX = Array.Empty<SFX_Instance>();
}

public enum DataEntryKey
{
    IsLit,
}

/// <summary>One piece of an item's saved data that holds a bool.</summary>
[Serializable]
public partial class BoolItemData
{
    public bool Value;
}

/// <summary>The flare item part: its item data (IsLit while burning).</summary>
public partial class Flare : MonoBehaviour
{
    private readonly Dictionary<DataEntryKey, object> data = new Dictionary<DataEntryKey, object>();

    public bool HasData(DataEntryKey key)
    {
        return data.ContainsKey(key);
    }

    /// <summary>The entry under key, made empty when missing.</summary>
    public T GetData<T>(DataEntryKey key) where T : class, new()
    {
        if (!data.TryGetValue(key, out object value) || !(value is T typed))
        {
            typed = new T();
            data[key] = typed;
        }
        return typed;
    }
}
