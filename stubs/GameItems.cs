// Stand-in for the game's (Il2Cpp-wrapped) items, products, equipment, contracts and customers, not the
// real game: Il2CppScheduleOne.ItemFramework, .Product, .Equipping(.Framework), .Core.Equipping.Framework,
// .AvatarFramework.Equipping, .Combat, .Quests and .Economy. Small working bodies only.
using System;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Core.Equipping.Framework;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using UnityEngine;
using Il2CppItemList = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemInstance>;

namespace Il2CppScheduleOne.ItemFramework
{
    /// <summary>Quality tiers, lowest first.</summary>
    public enum EQuality
    {
        Trash = 0,
        Poor = 1,
        Standard = 2,
        Premium = 3,
        Heavenly = 4,
    }

    /// <summary>An item type. Stand-in only: the setters.</summary>
    public class ItemDefinition : ScriptableObject
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public EquippableData EquippableData { get; set; }
        /// <summary>The first-person equip handler (a component on a prefab), or null.</summary>
        public Equippable Equippable { get; set; }

        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new ItemInstance(this, quantity);
    }

    public class StorableItemDefinition : ItemDefinition
    {
        public float BasePurchasePrice { get; set; }
        public float CombatUtility { get; set; }
    }

    /// <summary>A stack of one item type.</summary>
    public class ItemInstance : Il2CppSystem.Object
    {
        public ItemInstance(ItemDefinition definition, int quantity)
        {
            Definition = definition;
            Quantity = quantity;
        }

        public ItemDefinition Definition { get; }
        public string ID => Definition?.ID;
        public string Name => Definition?.Name;
        public int Quantity { get; set; }
    }

    /// <summary>An item carrying a number (a firearm: the rounds in its magazine).</summary>
    public class IntegerItemInstance : ItemInstance
    {
        public IntegerItemInstance(ItemDefinition definition, int quantity, int value) : base(definition, quantity)
        {
            Value = value;
        }

        public int Value { get; set; }
    }

    /// <summary>One inventory slot.</summary>
    public class ItemSlot : Il2CppSystem.Object
    {
        public ItemInstance ItemInstance { get; private set; }

        public void SetStoredItem(ItemInstance instance, bool _internal = false) => ItemInstance = instance;

        public void ClearStoredInstance(bool _internal = false) => ItemInstance = null;
    }
}

namespace Il2CppScheduleOne.Product
{
    public enum EDrugType
    {
        Marijuana = 0,
        Methamphetamine = 1,
        Cocaine = 2,
        MDMA = 3,
        Shrooms = 4,
        Heroin = 5,
    }

    public class ProductItemInstance : ItemInstance
    {
        public ProductItemInstance(ItemDefinition definition, int quantity, EQuality quality) : base(definition, quantity)
        {
            Quality = quality;
        }

        public EQuality Quality { get; set; }
    }

    /// <summary>What a contract asks for.</summary>
    public class ProductList : Il2CppSystem.Object
    {
        public class Entry : Il2CppSystem.Object
        {
            public string ProductID { get; set; }
            public int Quantity { get; set; }
            /// <summary>Lowest acceptable quality.</summary>
            public EQuality Quality { get; set; }
        }

        public Il2CppSystem.Collections.Generic.List<Entry> entries { get; } = new Il2CppSystem.Collections.Generic.List<Entry>();
    }
}

namespace Il2CppScheduleOne.Core.Equipping.Framework
{
    /// <summary>How an item looks and behaves when equipped.</summary>
    public class EquippableData : Il2CppSystem.Object
    {
        /// <summary>Stand-in only: settable. The third-person model (a prefab) an NPC holds.</summary>
        public Il2CppScheduleOne.Equipping.Framework.TPEquippedItem ThirdPersonEquippedItemPrefab { get; set; }
    }

    /// <summary>Wrapper of the game's equipped-item handler interface.</summary>
    public class IEquippedItemHandler : Il2CppSystem.Object
    {
    }

    /// <summary>An item an avatar currently holds.</summary>
    public class EquippedItemHandler : IEquippedItemHandler
    {
        public EquippedItemHandler(EquippableData data, ItemInstance item)
        {
            EquippableData = data;
            ItemInstance = item;
        }

        public EquippableData EquippableData { get; }
        public ItemInstance ItemInstance { get; }
    }

    /// <summary>An NPC's equipment, mirrored to every client.</summary>
    public class NetworkedEquipper : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<EquippedItemHandler> _allEquippedItems { get; } =
            new Il2CppSystem.Collections.Generic.List<EquippedItemHandler>();
    }
}

namespace Il2CppScheduleOne.Equipping
{
    /// <summary>First-person equip handler of an item.</summary>
    public class Equippable : MonoBehaviour
    {
    }

    public class Equippable_RangedWeapon : Equippable
    {
    }

    public class Equippable_MeleeWeapon : Equippable
    {
    }
}

namespace Il2CppScheduleOne.Equipping.Framework
{
    /// <summary>Root of a third-person equipped-item model.</summary>
    public class TPEquippedItem : MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Equipping
{
    public class AvatarEquippable : MonoBehaviour
    {
    }

    public class AvatarWeapon : AvatarEquippable
    {
    }

    public class AvatarRangedWeapon : AvatarWeapon
    {
    }

    public class AvatarMeleeWeapon : AvatarWeapon
    {
    }
}

namespace Il2CppScheduleOne.Combat
{
    /// <summary>An NPC's fighting behaviour.</summary>
    public class CombatBehaviour : MonoBehaviour
    {
        public AvatarFramework.Equipping.AvatarWeapon DefaultWeapon { get; private set; }

        public void SetDefaultWeapon(AvatarFramework.Equipping.AvatarWeapon weapon) => DefaultWeapon = weapon;
    }
}

namespace Il2CppScheduleOne.Quests
{
    /// <summary>A delivery contract: a product list and a payment. Stand-in only: the setters.</summary>
    public class Contract : MonoBehaviour
    {
        public ProductList ProductList { get; set; } = new ProductList();
        public float Payment { get; set; }

        /// <summary>Share of the asked units that the items cover (0..1); matchedProductCount = units covered.</summary>
        public float GetProductListMatch(Il2CppItemList items, ref int matchedProductCount)
        {
            int asked = 0;
            matchedProductCount = 0;
            foreach (var entry in ProductList.entries)
            {
                asked += entry.Quantity;
                matchedProductCount += Math.Min(entry.Quantity, Given(items, entry, false));
            }
            return asked == 0 ? 1f : (float)matchedProductCount / asked;
        }

        /// <summary>True when every entry is fully covered (by items of at least its quality when enforceQuality).</summary>
        public bool DoesProductListMatchSpecified(Il2CppItemList items, bool enforceQuality)
        {
            foreach (var entry in ProductList.entries)
                if (Given(items, entry, enforceQuality) < entry.Quantity) return false;
            return true;
        }

        private static int Given(Il2CppItemList items, ProductList.Entry entry, bool enforceQuality)
        {
            int given = 0;
            if (items == null) return 0;
            foreach (var item in items)
            {
                if (item == null || item.ID != entry.ProductID) continue;
                if (enforceQuality && item is ProductItemInstance p && p.Quality < entry.Quality) continue;
                given += item.Quantity;
            }
            return given;
        }
    }
}

namespace Il2CppScheduleOne.Economy
{
    public enum ECustomerStandard
    {
        VeryLow = 0,
        Low = 1,
        Moderate = 2,
        High = 3,
        VeryHigh = 4,
    }

    /// <summary>A customer's fixed traits. Stand-in only: the setters.</summary>
    public class CustomerData : ScriptableObject
    {
        public ECustomerStandard Standards { get; set; } = ECustomerStandard.Moderate;
        public float CallPoliceChance { get; set; } = 0.35f;
        public float MinWeeklySpend { get; set; } = 200f;
        public float MaxWeeklySpend { get; set; } = 500f;
        public int MinOrdersPerWeek { get; set; } = 1;
        public int MaxOrdersPerWeek { get; set; } = 3;
    }

    /// <summary>How much a customer likes each drug type (-1..1); the stand-in's customers lean neither way (0).</summary>
    public class CustomerAffinityData : Il2CppSystem.Object
    {
        public float GetAffinity(EDrugType type) => 0f;
    }

    /// <summary>
    /// The customer side of an NPC (on the NPC's GameObject). Stand-in only: the setters and UnlockedCustomers being a
    /// plain list the host adds to.
    /// </summary>
    public class Customer : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<Customer> UnlockedCustomers { get; } =
            new Il2CppSystem.Collections.Generic.List<Customer>();

        public NPCs.NPC NPC => GetComponent<NPCs.NPC>();
        public CustomerData CustomerData { get; set; }
        public CustomerAffinityData currentAffinityData { get; set; } = new CustomerAffinityData();
        public float CurrentAddiction { get; set; }
        public int CompletedDeliveries { get; set; }
        public Contract CurrentContract { get; set; }

        /// <summary>
        /// Stand-in only: the handover screen's outcome. The customer judges the items first - the relationship moves
        /// (+0.25 for a full order at or above the customer's standards, otherwise down with the shortfall and with each
        /// quality tier below standards) - and then the game processes the handover.
        /// </summary>
        public void ReceiveHandover(Contract contract, Il2CppItemList items)
        {
            int units = 0;
            float match = contract != null ? contract.GetProductListMatch(items, ref units) : 1f;
            int standard = (int)(CustomerData?.Standards ?? ECustomerStandard.Moderate);
            int lowest = standard;
            if (items != null)
                foreach (var item in items)
                    if (item is ProductItemInstance p && (int)p.Quality < lowest) lowest = (int)p.Quality;

            float delta = match >= 0.999f && lowest >= standard ? 0.25f : -(1f - match) - 0.25f * (standard - lowest);
            NPC?.RelationData?.ChangeRelationship(delta);
            ProcessHandover(contract, items, true, false);
        }

        /// <summary>Completes a handover: the customer pays the contract's payment for the matched share, the delivery counts, and the contract ends.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessHandover(Contract contract, Il2CppItemList items, bool handoverByPlayer, bool giftHandover)
        {
            int units = 0;
            float match = contract != null ? contract.GetProductListMatch(items, ref units) : 1f;
            if (contract != null && !giftHandover)
                Money.MoneyManager.Instance?.ChangeCashBalance(contract.Payment * match);
            CompletedDeliveries++;
            if (CurrentContract == contract) CurrentContract = null;
        }

        /// <summary>The player closed the handover screen without handing anything over; the contract stays open.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandoverCancelled()
        {
        }
    }
}
