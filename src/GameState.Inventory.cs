/*
 * Reads and edits the player's inventory and enemy hit points in the running game through
 * REFramework reflection, calling game fields and methods by name. Inventory helpers get the
 * inventory from GetInventory, read `_CurrentSlotSize` and `_Slots`, fetch each slot through
 * GetSlotAtIndex, and then use getters and setters such as `get_ItemID` and `set_Number`. The
 * public operations add ammo or weapons, take random ammo or healing items, remove the equipped
 * weapon, and swap healing items. Where the `InventoryManager` singleton or a slot type has a
 * matching method, it is used first, with direct slot edits as the fallback. Most failures are
 * caught and reported as false, null or a skipped step.
 */
using System.Collections;
using System.Runtime.InteropServices;
using System.Text.Json;
using REFrameworkNET;

namespace RE3DotNet_CC;

/// <summary>
/// GameState - Manages game state queries and modifications
/// </summary>
public partial class GameState
{
    /// <summary>
    /// Tops up the first stack with the same item ID that has room for the whole amount; otherwise
    /// writes the amount into a new small slot. It returns true only when a read-back matches what
    /// was written. The amount is never split across stacks: with a stack at 20/30 and amount 15,
    /// 30-20=10 is less than 15, so that stack is skipped.
    /// </summary>
    public bool AddAmmoItem(int itemId, int amount)
    {
        try
        {
            var inventory = GetInventory();
            if (inventory == null) return false;

            // Get slot size
            var slotSizeObj = inventory.GetField("_CurrentSlotSize");
            if (slotSizeObj == null) return false;

            // The active slot count bounds the scan, not the length of the slots container.
            int numSlots = Convert.ToInt32(slotSizeObj);
            
            // Get slots array
            var slotsObj = inventory.GetField("_Slots");
            if (slotsObj == null) return false;

            // First, try to find an existing stack of the same ammo type
            bool addedToExisting = false;
            for (int i = 0; i < numSlots; i++)
            {
                var slot = GetSlotAtIndex(slotsObj, i);
                if (slot == null) continue;

                var isBlank = slot.Call("get_IsBlank");
                // A slot whose blank flag can't be read is treated like a blank one and skipped.
                if (isBlank == null || Convert.ToBoolean(isBlank)) continue;

                // Check if this slot has the same item ID
                var currentItemId = slot.Call("get_ItemID");
                if (currentItemId == null) continue;

                int slotItemId = Convert.ToInt32(currentItemId);
                if (slotItemId == itemId)
                {
                    // Found existing stack of same ammo type
                    var currentNumber = slot.Call("get_Number");
                    var maxNumber = slot.Call("get_MaxNumber");
                    
                    if (currentNumber != null && maxNumber != null)
                    {
                        int current = Convert.ToInt32(currentNumber);
                        int max = Convert.ToInt32(maxNumber);
                        LogInfo($"GameState: Found existing ammo stack at slot {i}: {current}/{max}, trying to add {amount}");
                        
                        // Room is max minus current. A stack at exactly max has 0 room, so any
                        // positive amount moves on to the next slot.
                        if (max - current >= amount)
                        {
                            // Can fit in this stack
                            slot.Call("set_Number", current + amount);
                            // Reads the count back so the result reflects what the game stored. A
                            // null read becomes -1, which can never equal current + amount and so
                            // returns false.
                            var updatedNumber = slot.Call("get_Number");
                            int stackNumber = updatedNumber != null ? Convert.ToInt32(updatedNumber) : -1;
                            LogInfo($"GameState: Added {amount} ammo to existing stack (now {stackNumber}/{max})");
                            if (stackNumber != current + amount)
                            {
                                LogError($"GameState: Failed to update ammo count! Expected {current + amount}, got {stackNumber}");
                                return false;
                            }
                            return true;
                        }
                        else
                        {
                            LogInfo($"GameState: Existing stack at slot {i} is full ({current}/{max}), cannot add {amount}");
                        }
                    }
                }
            }

            // If we couldn't add to existing stack, find empty slot
            int emptySlot = FindEmptySlot(false); // false = small item (ammo)
            // A negative index from FindEmptySlot means there is no free small slot. The ammo is
            // not added anywhere and false is returned.
            if (emptySlot < 0)
            {
                LogError($"GameState: No empty slot found for ammo item {itemId}");
                return false; // No space
            }

            var newSlot = GetSlotAtIndex(slotsObj, emptySlot);
            if (newSlot == null) 
            {
                LogError($"GameState: Could not get slot at index {emptySlot}");
                return false;
            }

            // Check if slot is actually blank before setting
            var blankBefore = newSlot.Call("get_IsBlank");
            // wasBlank is only logged; the item ID and count are written whether or not the slot
            // reported blank.
            bool wasBlank = blankBefore != null && Convert.ToBoolean(blankBefore);
            LogInfo($"GameState: Slot {emptySlot} isBlank before: {wasBlank}");

            // Item ID is written before the count, and both are then read back on the same slot.
            newSlot.Call("set_ItemID", itemId);
            newSlot.Call("set_Number", amount);
            
            // Verify the values were set correctly
            var verifyItemId = newSlot.Call("get_ItemID");
            var verifyNumber = newSlot.Call("get_Number");
            var verifyIsBlank = newSlot.Call("get_IsBlank");
            
            int actualItemId = verifyItemId != null ? Convert.ToInt32(verifyItemId) : -1;
            int actualNumber = verifyNumber != null ? Convert.ToInt32(verifyNumber) : -1;
            bool actualIsBlank = verifyIsBlank != null && Convert.ToBoolean(verifyIsBlank);

            LogInfo($"GameState: Added new ammo item {itemId} with amount {amount} to slot {emptySlot}");
            LogInfo($"GameState: Verification - ItemID: {actualItemId} (expected {itemId}), Number: {actualNumber} (expected {amount}), IsBlank: {actualIsBlank}");
            
            // Only the ID and count decide success; the read-back blank flag is logged but not
            // checked.
            if (actualItemId != itemId || actualNumber != amount)
            {
                LogError($"GameState: Ammo item was not set correctly! Expected ItemID={itemId}, Number={amount}, but got ItemID={actualItemId}, Number={actualNumber}");
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Reflection failures become false. A stack already changed before the exception stays
            // changed.
            LogError($"GameState: Error adding ammo item - {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Adds and equips a weapon through `InventoryManager.addAndEquipMainWeapon` after checking
    /// that no slot already holds weaponId and that FindEmptySlot(isBig) finds room. If the
    /// inventory, slot size or slots can't be read, the duplicate check is skipped without error.
    /// It returns true once the calls finish without throwing; the added weapon is not read back.
    /// </summary>
    public bool AddWeapon(string weaponKey, int weaponId, bool isBig, int ammoAmount)
    {
        try
        {
            // Use InventoryManager singleton and addAndEquipMainWeapon
            var inventoryManager = API.GetManagedSingleton("offline.gamemastering.InventoryManager");
            if (inventoryManager == null)
            {
                LogError("GameState: InventoryManager not found");
                return false;
            }

            // Check if we have space in the appropriate slot
            var inventory = GetInventory();
            if (inventory != null)
            {
                // Get slot size
                var slotSizeObj = inventory.GetField("_CurrentSlotSize");
                if (slotSizeObj != null)
                {
                    int numSlots = Convert.ToInt32(slotSizeObj);
                    var slotsObj = inventory.GetField("_Slots");
                    if (slotsObj != null)
                    {
                        // Check if weapon already exists
                        for (int i = 0; i < numSlots; i++)
                        {
                            var slot = GetSlotAtIndex(slotsObj, i);
                            if (slot == null) continue;

                            var isBlank = slot.Call("get_IsBlank");
                            // Blank slots are skipped, so a leftover WeaponType on an emptied slot
                            // does not count as owning the weapon.
                            if (isBlank == null || Convert.ToBoolean(isBlank)) continue;

                            var existingWeaponId = slot.Call("get_WeaponType");
                            if (existingWeaponId != null)
                            {
                                int existing = Convert.ToInt32(existingWeaponId);
                                if (existing == weaponId)
                                {
                                    LogInfo($"GameState: Weapon {weaponId} already exists in inventory");
                                    // An existing copy returns false, so the caller sees it the
                                    // same way as a failure.
                                    return false; // Already have it
                                }
                            }
                        }
                    }
                }
            }

            // Find empty slot
            int emptySlot = FindEmptySlot(isBig);
            if (emptySlot < 0)
            {
                LogError($"GameState: No space for weapon (big={isBig})");
                return false;
            }

            // Resolve proper ammo item for the weapon type.
            int ammoItemId = GetDefaultAmmoItemIdForWeapon(weaponKey) ?? 1;
            // The ammo item ID falls back to 1 when weaponKey has no mapping or the mapped key is
            // missing from ItemData. ResolveBulletId then converts it to a bullet ID, or returns
            // it unchanged.
            int bulletId = ResolveBulletId(inventoryManager, ammoItemId);

            // Use addAndEquipMainWeapon method
            // For grenades/flash, ammo is 1.
            if (weaponKey == "grenade" || weaponKey == "flash")
            {
                // Grenade and flash keys always get an ammo count of 1, whatever ammoAmount is.
                // The log line below still prints ammoAmount.
                inventoryManager.Call("addAndEquipMainWeapon", weaponId, 1, bulletId);
            }
            else
            {
                inventoryManager.Call("addAndEquipMainWeapon", weaponId, ammoAmount, bulletId);
            }
            // Both follow-up calls swallow their own errors, so they can't change the result after
            // the weapon has been added.
            TrySetWeaponBulletType(weaponId, ammoItemId, bulletId);
            DumpWeaponSlotInfo(weaponId);

            LogInfo($"GameState: Added weapon {weaponId} (big={isBig}, ammo={ammoAmount})");
            return true;
        }
        catch (Exception ex)
        {
            LogError($"GameState: Error adding weapon - {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Finds the first slot whose WeaponType equals weaponId and calls every bullet setter that the
    /// slot's type defines. Unlike AddWeapon's duplicate scan, blank slots are not skipped here.
    /// Any exception ends the attempt silently.
    /// </summary>
    private void TrySetWeaponBulletType(int weaponId, int bulletItemId, int bulletId)
    {
        try
        {
            var inventory = GetInventory();
            if (inventory == null) return;

            var slotSizeObj = inventory.GetField("_CurrentSlotSize");
            if (slotSizeObj == null) return;
            int numSlots = Convert.ToInt32(slotSizeObj);

            var slotsObj = inventory.GetField("_Slots");
            if (slotsObj == null) return;

            for (int i = 0; i < numSlots; i++)
            {
                var slot = GetSlotAtIndex(slotsObj, i);
                if (slot == null) continue;

                var weaponType = slot.Call("get_WeaponType");
                if (weaponType == null) continue;
                int foundWeaponId = Convert.ToInt32(weaponType);
                if (foundWeaponId != weaponId) continue;

                // Found weapon slot -> try explicit bullet setters
                var weaponTypeDef = slot.GetTypeDefinition();
                // Returns rather than moving on to the next slot, because only the first matching
                // slot is ever handled.
                if (weaponTypeDef == null) return;

                var setterCandidates = new[]
                {
                    "set_BulletItemID",
                    "set_BulletItemId",
                    "set_BulletID",
                    "set_BulletId",
                    "set_BulletType",
                    "set_Bullet"
                };

                // Every setter found is called in list order, not just the first, so a later
                // setter can overwrite what an earlier one wrote.
                foreach (var setter in setterCandidates)
                {
                    if (weaponTypeDef.FindMethod(setter) == null)
                    {
                        continue;
                    }

                    // If setter expects Item/Bullet IDs, pass Bulletitem ID when setter mentions Item, else pass Bullet ID.
                    if (setter.IndexOf("Item", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Setters whose name contains "Item" (case-insensitive) get the ammo item
                        // ID. For example, `set_BulletItemID` gets bulletItemId, while
                        // `set_BulletType` gets the resolved bulletId.
                        slot.Call(setter, bulletItemId);
                    }
                    else
                    {
                        slot.Call(setter, bulletId);

                        // Uses the first of these getters that returns a non-null value to see
                        // what the slot now holds.
                        var actualBulletId = slot.Call("get_BulletID") ?? slot.Call("get_BulletId") ?? slot.Call("get_BulletType");
                        if (actualBulletId != null)
                        {
                            int currentBulletId = Convert.ToInt32(actualBulletId);
                            // If the value read back is not the bullet ID, the same setter is
                            // retried with the item ID. When the two IDs are equal, the retry
                            // would repeat the same call, so it is skipped.
                            if (currentBulletId != bulletId && bulletItemId != bulletId)
                            {
                                slot.Call(setter, bulletItemId);
                            }
                        }
                    }
                }

                // Stops after the first matching slot even if no setter existed.
                return;
            }
        }
        catch
        {
            // best effort only
        }
    }

    /// <summary>
    /// Diagnostic only. For the first slot holding weaponId, it logs every method name on the slot
    /// type that contains "Bullet" or "Ammo" (case-insensitive), along with the current bullet
    /// value if a getter returns one. Errors are logged at info level and nothing is changed.
    /// </summary>
    private void DumpWeaponSlotInfo(int weaponId)
    {
        try
        {
            var inventory = GetInventory();
            if (inventory == null) return;

            var slotSizeObj = inventory.GetField("_CurrentSlotSize");
            if (slotSizeObj == null) return;
            int numSlots = Convert.ToInt32(slotSizeObj);
            var slotsObj = inventory.GetField("_Slots");
            if (slotsObj == null) return;

            for (int i = 0; i < numSlots; i++)
            {
                var slot = GetSlotAtIndex(slotsObj, i);
                if (slot == null) continue;

                var weaponType = slot.Call("get_WeaponType");
                if (weaponType == null) continue;
                int foundWeaponId = Convert.ToInt32(weaponType);
                if (foundWeaponId != weaponId) continue;

                var weaponTypeDef = slot.GetTypeDefinition();
                if (weaponTypeDef == null) return;

                var methods = new List<string>();
                foreach (var m in weaponTypeDef.Methods)
                {
                    var methodName = m.Name;
                    // Matching is by substring, so names like `get_BulletID` and `setAmmoCount`
                    // are both listed.
                    if (methodName.IndexOf("Bullet", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        methodName.IndexOf("Ammo", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        methods.Add(methodName);
                    }
                }

                LogInfo($"GameState: Weapon slot {i} for weapon {weaponId} has bullet/ammo methods: {string.Join(", ", methods)}");

                // Uses the same getter order as TrySetWeaponBulletType, so the logged value is the
                // one that method compared against.
                var bulletIdValue = slot.Call("get_BulletID") ?? slot.Call("get_BulletId") ?? slot.Call("get_BulletType");
                if (bulletIdValue != null)
                {
                    LogInfo($"GameState: Slot {i} BulletID={Convert.ToInt32(bulletIdValue)}");
                }

                return;
            }
        }
        catch (Exception ex)
        {
            LogInfo($"GameState: DumpWeaponSlotInfo failed - {ex.Message}");
        }
    }

    /// <summary>
    /// Maps a weapon key to an ammo item ID from ItemData.AmmoItems. Unlisted keys, including
    /// "grenade" and "flash", return null, which AddWeapon turns into item ID 1.
    /// </summary>
    private int? GetDefaultAmmoItemIdForWeapon(string weaponKey)
    {
        switch (weaponKey)
        {
            case "g19":
            case "burst":
            case "g18":
            case "edge":
            case "mup":
                return TryGetAmmoItemId("handgun");
            case "m3":
                return TryGetAmmoItemId("shotgun");
            case "cqbr":
                return TryGetAmmoItemId("submachine");
            case "lightning":
                return TryGetAmmoItemId("mag");
            case "raiden":
                return TryGetAmmoItemId("large");
            case "mgl":
                // The mgl key prefers acid rounds only when some are already held, and otherwise
                // uses explode rounds.
                return SelectAmmoItemId("acid", "explode");
            default:
                return null;
        }
    }

    private int? TryGetAmmoItemId(string ammoKey)
    {
        // Returns null when the key is missing, rather than a default ID.
        return ItemData.AmmoItems.TryGetValue(ammoKey, out var id) ? id : null;
    }

    /// <summary>
    /// Picks the primary ID only if it is known and held. Otherwise it takes the fallback if known,
    /// and finally the primary (which may be null). Example: if acid is mapped but not held and
    /// explode is mapped, the explode ID is returned.
    /// </summary>
    private int? SelectAmmoItemId(string primaryAmmoKey, string fallbackAmmoKey)
    {
        var primary = TryGetAmmoItemId(primaryAmmoKey);
        var fallback = TryGetAmmoItemId(fallbackAmmoKey);

        if (primary.HasValue && HasInventoryItemId(primary.Value))
            return primary;

        if (fallback.HasValue)
            return fallback;

        return primary;
    }

    /// <summary>
    /// Rescans the whole inventory on every call. Because GetInventoryItems reports amounts of at
    /// least 1, any listed slot with this ID counts as held.
    /// </summary>
    private bool HasInventoryItemId(int itemId)
    {
        var items = GetInventoryItems();
        foreach (var (_, foundId, amount) in items)
        {
            if (foundId == itemId && amount > 0)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Tries each candidate converter name in order on the InventoryManager type. The first one
    /// that exists and returns non-null gives the bullet ID. If none matches, or a call throws
    /// (which ends the search), the ammo item ID is returned unchanged.
    /// </summary>
    private int ResolveBulletId(ManagedObject inventoryManager, int ammoItemId)
    {
        try
        {
            var inventoryManagerType = inventoryManager.GetTypeDefinition();
            if (inventoryManagerType == null) return ammoItemId;

            var candidateMethods = new[]
            {
                "getBulletIDFromItemID",
                "getBulletIDFromItemId",
                "getBulletIdFromItemID",
                "getBulletIdFromItemId",
                "getBulletTypeFromItemID",
                "getBulletTypeFromItemId",
                "getBulletIDFromItem",
                "getBulletIdFromItem",
                "getBulletTypeFromItem",
                "getBulletTypeByItemID",
                "getBulletIdByItemId"
            };

            foreach (var methodName in candidateMethods)
            {
                if (inventoryManagerType.FindMethod(methodName) == null)
                    continue;

                var bulletObj = inventoryManager.Call(methodName, ammoItemId);
                // A null result from an existing method does not stop the search; the next name is
                // tried.
                if (bulletObj != null)
                    return Convert.ToInt32(bulletObj);
            }
        }
        catch
        {
            // fallback to original ammo id if resolution not available
        }

        return ammoItemId;
    }

    /// <summary>
    /// Accepts either a .NET Array or a game-side list object. For a list it calls `get_Item` with
    /// an int index and, if that returns null, tries again with a uint index. Any exception, a
    /// non-ManagedObject element, or an index past an Array's length gives null.
    /// </summary>
    private ManagedObject? GetSlotAtIndex(object slots, int index)
    {
        try
        {
            // If it's an Array, access directly
            if (slots is Array array && index < array.Length)
            {
                // An element that is not a ManagedObject becomes null through the cast instead of
                // throwing.
                return array.GetValue(index) as ManagedObject;
            }

            // If it has Call method (ManagedObject with array methods), try int then uint index
            if (slots is ManagedObject slotsArray)
            {
                var slot = slotsArray.Call("get_Item", index) ?? slotsArray.Call("get_Item", (uint)index);
                return slot as ManagedObject;
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Resets both out values first, so callers see null and 0 on every failure path. A slot count
    /// of zero or less counts as failure even when the slots field exists.
    /// </summary>
    private bool TryGetInventorySlots(out object? slotsObj, out int numSlots)
    {
        slotsObj = null;
        numSlots = 0;

        try
        {
            var inventory = GetInventory();
            if (inventory == null) return false;

            var slotSizeObj = inventory.GetField("_CurrentSlotSize");
            if (slotSizeObj == null) return false;
            numSlots = Convert.ToInt32(slotSizeObj);
            // A non-positive count stops here, before `_Slots` is read.
            if (numSlots <= 0) return false;

            slotsObj = inventory.GetField("_Slots");
            return slotsObj != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Lists each non-blank slot that has a positive item ID, together with its count. An empty
    /// list means either an empty inventory or an unreadable one; callers can't tell the two apart.
    /// </summary>
    private List<(ManagedObject slot, int itemId, int amount)> GetInventoryItems()
    {
        var items = new List<(ManagedObject, int, int)>();

        if (!TryGetInventorySlots(out var slotsObj, out int numSlots) || slotsObj == null)
            return items;

        for (int i = 0; i < numSlots; i++)
        {
            var slot = GetSlotAtIndex(slotsObj, i);
            if (slot == null) continue;

            var isBlank = slot.Call("get_IsBlank");
            // Unlike AddAmmoItem's scan, a slot whose blank flag reads null is kept here.
            if (isBlank != null && Convert.ToBoolean(isBlank)) continue;

            var itemIdObj = slot.Call("get_ItemID");
            if (itemIdObj == null) continue;

            int itemId = Convert.ToInt32(itemIdObj);
            // IDs of 0 or below are treated as empty slots.
            if (itemId <= 0) continue;

            int amount = 1;
            var numberObj = slot.Call("get_Number");
            // Counts are clamped to at least 1. A slot reporting Number 0, or no number at all, is
            // listed with amount 1.
            if (numberObj != null) amount = Math.Max(1, Convert.ToInt32(numberObj));

            items.Add((slot, itemId, amount));
        }

        return items;
    }

    /// <summary>
    /// Prefers the slot's own `clear` method. Otherwise it calls whichever of the force-blank, ID=0
    /// and count=0 setters exist. It returns true even when none of those methods exist, including
    /// when the type definition is null, and false only if a call throws.
    /// </summary>
    private bool TryClearSlot(ManagedObject slot)
    {
        try
        {
            var slotTypeDef = slot.GetTypeDefinition();
            
            // Check if slot has 'clear' method
            if (slotTypeDef?.FindMethod("clear") != null)
            {
                slot.Call("clear");
                return true;
            }

            // Try isForceBlank setter
            if (slotTypeDef?.FindMethod("set_IsForceBlank") != null)
                slot.Call("set_IsForceBlank", true);

            if (slotTypeDef?.FindMethod("set_ItemID") != null)
                slot.Call("set_ItemID", 0);

            if (slotTypeDef?.FindMethod("set_Number") != null)
                slot.Call("set_Number", 0);

            // True here means only that no call threw, not that the slot now reads blank.
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Removes amount units of itemId, returning false for a non-positive amount. When
    /// `InventoryManager.reduceItem` exists, it is called and true is returned without checking how
    /// much was held. The fallback walks slots in inventory order and takes from each in turn.
    /// </summary>
    private bool TryReduceItemCount(int itemId, int amount)
    {
        try
        {
            if (amount <= 0) return false;
            
            var inventoryManager = API.GetManagedSingleton("offline.gamemastering.InventoryManager");
            var invManTypeDef = inventoryManager?.GetTypeDefinition();

            // Prefer InventoryManager reduceItem
            if (inventoryManager != null && invManTypeDef?.FindMethod("reduceItem") != null)
            {
                inventoryManager.Call("reduceItem", itemId, amount);
                return true;
            }

            // Fallback: manually reduce by modifying slots
            int remaining = amount;
            var slots = GetInventoryItems();

            foreach (var (slot, slotItemId, slotNumber) in slots)
            {
                if (slotItemId != itemId) continue;

                int currentNumber = slotNumber;
                if (currentNumber <= 0) continue;

                // Example: removing 5 from stacks of 3 then 4 clears the first slot (remaining 2)
                // and sets the second to 2.
                int consume = Math.Min(remaining, currentNumber);
                remaining -= consume;

                // Taking a whole stack clears the slot instead of leaving a zero-count item in it.
                if (consume >= currentNumber)
                {
                    // Clear the slot
                    TryClearSlot(slot);
                }
                else
                {
                    slot.Call("set_Number", currentNumber - consume);
                }

                if (remaining <= 0)
                    break;
            }

            // Returns false if the held stacks ran out first. Stacks already reduced or cleared
            // stay that way.
            return remaining <= 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sums held amounts per ammo item ID across all stacks and picks one ID uniformly at random,
    /// not weighted by amount. It then removes a random amount scaled to ItemData.AmmoAmounts for
    /// that type, capped by what is held. On success the out values give the chosen key and the
    /// amount removed.
    /// </summary>
    public bool TryTakeRandomAmmo(out string? ammoKey, out int removedAmount)
    {
        ammoKey = null;
        removedAmount = 0;

        // Collect currently available ammo stacks by item ID, then reduce by ammo type.
        var ammoAvailable = new Dictionary<int, int>();
        var items = GetInventoryItems();
        foreach (var (_, itemId, amount) in items)
        {
            // An item counts as ammo when its ID appears among the values of ItemData.AmmoItems.
            var isAmmo = ItemData.AmmoItems.ContainsValue(itemId);
            if (!isAmmo) continue;

            if (!ammoAvailable.TryGetValue(itemId, out var old)) old = 0;
            ammoAvailable[itemId] = old + amount;
        }

        if (ammoAvailable.Count == 0)
            return false;

        var ammoIds = ammoAvailable.Keys.ToList();
        // Each ammo type has an equal chance, however many rounds of it are held.
        int selectedAmmoId = ammoIds[_random.Next(ammoIds.Count)];
        int availableAmount = ammoAvailable[selectedAmmoId];

        // Find ammo key for UI/logging context.
        ammoKey = ItemData.AmmoItems.FirstOrDefault(kvp => kvp.Value == selectedAmmoId).Key;

        // Determine intended removal amount from typical ammo loadouts.
        int intendedAmount = 1;
        // ammoKey is the first AmmoItems key whose value matches the chosen ID. Without a typical
        // amount for that key, the intended amount stays 1.
        if (ammoKey != null && ItemData.AmmoAmounts.TryGetValue(ammoKey, out var typicalAmount))
            intendedAmount = Math.Max(1, typicalAmount);

        // Example: intended 10 and 25 held gives max min(25,20)=20 and min 5, so 5 to 20 is
        // removed. With only 3 held, max is 3 and min is min(3,5)=3, so exactly 3 is removed.
        int maxRemovable = Math.Max(1, Math.Min(availableAmount, Math.Max(1, intendedAmount * 2)));
        int minRemovable = Math.Min(maxRemovable, Math.Max(1, intendedAmount / 2));
        // Random.Next excludes its upper bound, hence the +1 that makes maxRemovable possible.
        int amountToRemove = _random.Next(minRemovable, maxRemovable + 1);

        // Never remove more than we own.
        if (amountToRemove > availableAmount)
            amountToRemove = availableAmount;

        // On failure removedAmount stays 0, but ammoKey still holds the chosen key.
        if (!TryReduceItemCount(selectedAmmoId, amountToRemove))
            return false;

        removedAmount = amountToRemove;
        return true;
    }

    /// <summary>
    /// Picks a healing item weighted by count and removes one unit of it. Each ID is added to the
    /// pool once per unit held, so 3 herbs and 1 spray give the herb a 3-in-4 chance. itemId keeps
    /// the chosen ID even if the removal fails.
    /// </summary>
    public bool TryTakeRandomHealingItem(out int itemId)
    {
        itemId = -1;

        var items = GetInventoryItems();
        var availableHealingItems = new List<int>();
        foreach (var (_, foundItemId, amount) in items)
        {
            if (!ItemData.HealingItems.ContainsValue(foundItemId)) continue;

            for (int i = 0; i < amount; i++)
            {
                availableHealingItems.Add(foundItemId);
            }
        }

        if (availableHealingItems.Count == 0)
            return false;

        itemId = availableHealingItems[_random.Next(availableHealingItems.Count)];
        // Only a single unit is removed, through the same reduceItem-or-slot path as ammo.
        return TryReduceItemCount(itemId, 1);
    }

    /// <summary>
    /// Reads the equipped weapon from `MainSlot.WeaponType` and removes it by the first available
    /// route: `InventoryManager.removeWeapon`, then the slot's own `remove`, then TryClearSlot. The
    /// manager route returns true without checking the result.
    /// </summary>
    public bool TryRemoveEquippedWeapon()
    {
        try
        {
            var inventory = GetInventory();
            if (inventory == null) return false;

            // Get equipped weapon via MainSlot.WeaponType
            var mainSlot = inventory.Call("get_MainSlot") as ManagedObject;
            if (mainSlot == null) return false;

            var weaponTypeObj = mainSlot.Call("get_WeaponType");
            if (weaponTypeObj == null) return false;

            var inventoryManager = API.GetManagedSingleton("offline.gamemastering.InventoryManager");
            var invManTypeDef = inventoryManager?.GetTypeDefinition();

            // Prefer InventoryManager.removeWeapon method
            if (inventoryManager != null && invManTypeDef?.FindMethod("removeWeapon") != null)
            {
                // The WeaponType value is passed as read, without converting it to an int.
                inventoryManager.Call("removeWeapon", weaponTypeObj);
                return true;
            }

            // Fallback: clear the equipped slot directly
            var slotTypeDef = mainSlot.GetTypeDefinition();
            if (slotTypeDef?.FindMethod("remove") != null)
            {
                mainSlot.Call("remove");
                return true;
            }

            return TryClearSlot(mainSlot);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Turns every healing slot that is not already a green herb into a single green herb and
    /// returns how many slots changed. Whole stacks collapse to a count of 1. It returns 0 without
    /// changes if "herbg" is missing from ItemData.HealingItems.
    /// </summary>
    public int DowngradeHealingItems()
    {
        int count = 0;

        // Replace all healing items with green herb
        if (!ItemData.HealingItems.TryGetValue("herbg", out var greenHerb)) return 0;

        var items = GetInventoryItems();
        foreach (var (slot, itemId, _) in items)
        {
            if (!ItemData.HealingItems.ContainsValue(itemId)) continue;
            if (itemId == greenHerb) continue;

            // The ID and count are written without reading them back, so count reflects attempts
            // made, not verified changes.
            slot.Call("set_ItemID", greenHerb);
            slot.Call("set_Number", 1);
            count++;
        }

        return count;
    }

    /// <summary>
    /// The mirror of DowngradeHealingItems: every other healing slot becomes one first aid spray,
    /// and the number of slots rewritten is returned. It returns 0 if "spray" is missing.
    /// </summary>
    public int UpgradeHealingItems()
    {
        int count = 0;

        // Replace all healing items with first aid spray
        if (!ItemData.HealingItems.TryGetValue("spray", out var firstAidSpray)) return 0;

        var items = GetInventoryItems();
        foreach (var (slot, itemId, _) in items)
        {
            if (!ItemData.HealingItems.ContainsValue(itemId)) continue;
            if (itemId == firstAidSpray) continue;

            slot.Call("set_ItemID", firstAidSpray);
            slot.Call("set_Number", 1);
            count++;
        }

        return count;
    }

    /// <summary>
    /// Lists the enemies in the EnemyManager's active-enemy list by reading the list's backing
    /// field, its `mSize` count and `get_Item` for each index. It returns null, not an empty list,
    /// when the manager or list is missing or the size is zero or less. Entries that throw or
    /// return null are left out.
    /// </summary>
    private IEnumerable? GetAllActiveEnemies()
    {
        try
        {
            // Use the EnemyManager singleton
            var enemyMgr = API.GetManagedSingleton("offline.EnemyManager");
            if (enemyMgr == null)
                return null;

            // Get the ActiveEnemyList field
            var enemyList = enemyMgr.GetField("<ActiveEnemyList>k__BackingField");
            if (enemyList == null) return null;

            var listObj = enemyList as ManagedObject;
            if (listObj == null) return null;

            // Get the size using mSize field
            var sizeObj = listObj.GetField("mSize");
            if (sizeObj == null) return null;

            int size = Convert.ToInt32(sizeObj);
            // An empty enemy list also returns null, so callers must handle null even when the
            // manager is fine.
            if (size <= 0) return null;

            // Get items using get_Item method instead of array indexer
            var enemies = new List<object>();
            for (int i = 0; i < size; i++)
            {
                try
                {
                    var item = listObj.Call("get_Item", i);
                    if (item != null)
                        enemies.Add(item);
                }
                catch
                {
                    // Skip invalid entries
                }
            }

            return enemies;
        }
        catch (Exception ex)
        {
            LogError($"GameState: Error getting active enemies - {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Moves an enemy's HP object toward targetHP and returns true once one of the game methods has
    /// been called. Example: current 500 and target 50 give diff 450, and `addDamage(450)` is
    /// called. A gap under 0.01 returns false with no change.
    /// </summary>
    private bool TryAdjustEnemyHitPoint(ManagedObject hitPointObj, float currentHP, float targetHP)
    {
        try
        {
            if (Math.Abs(targetHP - currentHP) < 0.01f)
                return false;

            int targetHitPoint = (int)Math.Round(targetHP);
            // The rounded target is clamped to 1. Example: target 0.4 rounds to 0 and becomes 1,
            // so the setter and reset paths never write zero HP.
            if (targetHitPoint < 1) targetHitPoint = 1;

            int diff = (int)Math.Round(Math.Abs(targetHP - currentHP));
            // diff comes from the unclamped float values and is at least 1 once the 0.01 check has
            // passed.
            if (diff <= 0) diff = 1;

            var hpTypeDef = hitPointObj.GetTypeDefinition();

            // If we need to set a low HP (e.g., 1 for 10% mode), use resetHitPoint.
            if (targetHitPoint <= 1 && hpTypeDef?.FindMethod("resetHitPoint") != null)
            {
                // For a target of 1, the reset counts as done only if a read-back shows HP at or
                // below 1. Otherwise the add and subtract path below still runs.
                hitPointObj.Call("resetHitPoint", targetHitPoint);

                if (hpTypeDef?.FindMethod("get_CurrentHitPoint") != null)
                {
                    var afterReset = hitPointObj.Call("get_CurrentHitPoint");
                    if (afterReset != null && Convert.ToInt32(afterReset) <= targetHitPoint)
                        return true;
                }
            }

            // Use game methods to add/subtract HP.
            if (targetHP < currentHP)
            {
                if (hpTypeDef?.FindMethod("addDamage") != null)
                {
                    // Damage and recovery go through the game's own methods using the rounded
                    // difference, so the final HP may differ from targetHitPoint by rounding.
                    hitPointObj.Call("addDamage", diff);
                    return true;
                }
            }
            else
            {
                if (hpTypeDef?.FindMethod("recovery") != null)
                {
                    hitPointObj.Call("recovery", diff);
                    return true;
                }
            }

            // Fallback: direct setter.
            if (hpTypeDef?.FindMethod("set_CurrentHitPoint") != null)
            {
                // The direct setter is reached only when the needed damage or recovery method is
                // missing.
                hitPointObj.Call("set_CurrentHitPoint", targetHitPoint);
                return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }
}
