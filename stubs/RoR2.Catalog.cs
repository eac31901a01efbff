// Stand-in for Risk of Rain 2's catalogs: a small table of items and equipment, pickups, language tokens and the game's random number generator.
using System;
using System.Collections.Generic;
using System.Linq;

namespace RoR2
{
    public enum ItemIndex
    {
        None = -1
    }

    public enum EquipmentIndex
    {
        None = -1
    }

    public enum ItemTier
    {
        Tier1,
        Tier2,
        Tier3,
        Lunar,
        Boss,
        NoTier
    }

    public enum ItemTag
    {
        Any,
        WorldUnique,
        BrotherBlacklist
    }

    public class ItemDef
    {
        public string name;
        public string nameToken;
        public ItemTier tier;
        public ItemTag[] tags = Array.Empty<ItemTag>();

        public ItemIndex itemIndex { get; internal set; }

        public bool ContainsTag(ItemTag tag)
        {
            return Array.IndexOf(tags, tag) >= 0;
        }
    }

    public class EquipmentDef
    {
        public string name;
        public string nameToken;
        public bool isLunar;

        public EquipmentIndex equipmentIndex { get; internal set; }
    }

    public class EliteDef
    {
        public EquipmentDef eliteEquipmentDef;
    }

    public static class EliteCatalog
    {
        /// <summary>
        /// Each read builds a new one-element array whose elite uses the equipment at index 2; the
        /// game's catalog lists every registered elite.
        /// </summary>
        public static EliteDef[] eliteDefs => new[] { new EliteDef { eliteEquipmentDef = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)2) } };
    }

    public static class ItemCatalog
    {
        /// <summary>
        /// The game fills its catalog from content packs; this stub holds twelve fixed items, each
        /// indexed by its position.
        /// </summary>
        internal static readonly ItemDef[] Items =
        {
            new ItemDef { name = "Syringe", nameToken = "ITEM_SYRINGE_NAME", tier = ItemTier.Tier1 },
            new ItemDef { name = "Hoof", nameToken = "ITEM_HOOF_NAME", tier = ItemTier.Tier1 },
            new ItemDef { name = "Behemoth", nameToken = "ITEM_BEHEMOTH_NAME", tier = ItemTier.Tier3 },
            new ItemDef { name = "Knurl", nameToken = "ITEM_KNURL_NAME", tier = ItemTier.Boss },
            new ItemDef { name = "LunarDagger", nameToken = "ITEM_LUNARDAGGER_NAME", tier = ItemTier.Lunar },
            new ItemDef { name = "GoldOnHit", nameToken = "ITEM_GOLDONHIT_NAME", tier = ItemTier.Lunar },
            new ItemDef { name = "RandomlyLunar", nameToken = "ITEM_RANDOMLYLUNAR_NAME", tier = ItemTier.Lunar },
            new ItemDef { name = "ShieldOnly", nameToken = "ITEM_SHIELDONLY_NAME", tier = ItemTier.Lunar },
            new ItemDef { name = "LunarPrimaryReplacement", nameToken = "ITEM_LUNARPRIMARYREPLACEMENT_NAME", tier = ItemTier.Lunar },
            new ItemDef { name = "ArtifactKey", nameToken = "ITEM_ARTIFACTKEY_NAME", tier = ItemTier.Boss, tags = new[] { ItemTag.WorldUnique } },
            new ItemDef { name = "TitanGoldDuringTP", nameToken = "ITEM_TITANGOLDDURINGTP_NAME", tier = ItemTier.Boss, tags = new[] { ItemTag.BrotherBlacklist } },
            new ItemDef { name = "PowerCube", nameToken = "ITEM_POWERCUBE_NAME", tier = ItemTier.Tier2 }
        };

        static ItemCatalog()
        {
            for (int i = 0; i < Items.Length; i++)
                Items[i].itemIndex = (ItemIndex)i;
        }

        public static ItemDef GetItemDef(ItemIndex itemIndex)
        {
            int i = (int)itemIndex;
            return i >= 0 && i < Items.Length ? Items[i] : null;
        }

        public static ItemDef FindItemDef(string name)
        {
            return Items.FirstOrDefault(d => string.Equals(d.name, name, StringComparison.Ordinal));
        }
    }

    public static class EquipmentCatalog
    {
        internal static readonly EquipmentDef[] Equipment =
        {
            new EquipmentDef { name = "Fruit", nameToken = "EQUIPMENT_FRUIT_NAME" },
            new EquipmentDef { name = "Meteor", nameToken = "EQUIPMENT_METEOR_NAME", isLunar = true },
            new EquipmentDef { name = "AffixRed", nameToken = "EQUIPMENT_AFFIXRED_NAME" }
        };

        static EquipmentCatalog()
        {
            for (int i = 0; i < Equipment.Length; i++)
                Equipment[i].equipmentIndex = (EquipmentIndex)i;
        }

        public static EquipmentDef GetEquipmentDef(EquipmentIndex equipmentIndex)
        {
            int i = (int)equipmentIndex;
            return i >= 0 && i < Equipment.Length ? Equipment[i] : null;
        }
    }

    public static class DLC1Content
    {
        public static class Items
        {
            public static ItemDef RandomlyLunar => ItemCatalog.FindItemDef("RandomlyLunar");
        }
    }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public static readonly PickupIndex none = new PickupIndex(-1);

        public readonly int value;

        public PickupIndex(int value)
        {
            this.value = value;
        }

        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex other && Equals(other);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;

        public override string ToString()
        {
            PickupDef def = PickupCatalog.GetPickupDef(this);
            return def != null ? Language.GetString(def.nameToken) : "none";
        }
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;

        public UniquePickup(PickupIndex pickupIndex)
        {
            this.pickupIndex = pickupIndex;
        }
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public bool isLunar;
        public string nameToken;
    }

    public static class PickupCatalog
    {
        private static readonly List<PickupDef> Pickups = new List<PickupDef>();

        static PickupCatalog()
        {
            foreach (ItemDef item in ItemCatalog.Items)
                Pickups.Add(new PickupDef { pickupIndex = new PickupIndex(Pickups.Count), itemIndex = item.itemIndex, isLunar = item.tier == ItemTier.Lunar, nameToken = item.nameToken });
            foreach (EquipmentDef equipment in EquipmentCatalog.Equipment)
                Pickups.Add(new PickupDef { pickupIndex = new PickupIndex(Pickups.Count), equipmentIndex = equipment.equipmentIndex, isLunar = equipment.isLunar, nameToken = equipment.nameToken });
        }

        public static IEnumerable<PickupDef> allPickups => Pickups;

        public static PickupDef GetPickupDef(PickupIndex pickupIndex)
        {
            return pickupIndex.value >= 0 && pickupIndex.value < Pickups.Count ? Pickups[pickupIndex.value] : null;
        }

        public static PickupIndex FindPickupIndex(ItemIndex itemIndex)
        {
            return Pickups.FirstOrDefault(p => p.itemIndex == itemIndex && itemIndex != ItemIndex.None)?.pickupIndex ?? PickupIndex.none;
        }

        public static PickupIndex FindPickupIndex(EquipmentIndex equipmentIndex)
        {
            return Pickups.FirstOrDefault(p => p.equipmentIndex == equipmentIndex && equipmentIndex != EquipmentIndex.None)?.pickupIndex ?? PickupIndex.none;
        }
    }

    public static class Language
    {
        /// <summary>
        /// Only English text is kept; the game looks a token up in the current language first.
        /// </summary>
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "ITEM_SYRINGE_NAME", "Soldier's Syringe" },
            { "ITEM_HOOF_NAME", "Paul's Goat Hoof" },
            { "ITEM_BEHEMOTH_NAME", "Brilliant Behemoth" },
            { "ITEM_KNURL_NAME", "Titanic Knurl" },
            { "ITEM_LUNARDAGGER_NAME", "Shaped Glass" },
            { "ITEM_GOLDONHIT_NAME", "Brittle Crown" },
            { "ITEM_RANDOMLYLUNAR_NAME", "Eulogy Zero" },
            { "ITEM_SHIELDONLY_NAME", "Transcendence" },
            { "ITEM_LUNARPRIMARYREPLACEMENT_NAME", "Visions of Heresy" },
            { "ITEM_ARTIFACTKEY_NAME", "Artifact Key" },
            { "ITEM_TITANGOLDDURINGTP_NAME", "Halcyon Seed" },
            { "ITEM_POWERCUBE_NAME", "Power Cube" },
            { "EQUIPMENT_FRUIT_NAME", "Foreign Fruit" },
            { "EQUIPMENT_METEOR_NAME", "Glowing Meteorite" },
            { "EQUIPMENT_AFFIXRED_NAME", "Ifrit's Distinction" },
            { "PICKUP_CONTEXT", "Pick up {0}" }
        };

        public static string GetString(string token)
        {
            return token != null && English.TryGetValue(token, out string text) ? text : token;
        }
    }

    public class Xoroshiro128Plus
    {
        private ulong state0;
        private ulong state1;

        public Xoroshiro128Plus(ulong seed)
        {
            state0 = SplitMix(ref seed);
            state1 = SplitMix(ref seed);
        }

        public float nextNormalizedFloat => (NextUlong() >> 40) * (1f / (1 << 24));

        public int RangeInt(int minInclusive, int maxExclusive)
        {
            return minInclusive + (int)(NextUlong() % (ulong)(maxExclusive - minInclusive));
        }

        private ulong NextUlong()
        {
            ulong s0 = state0;
            ulong s1 = state1;
            ulong result = s0 + s1;
            s1 ^= s0;
            state0 = ((s0 << 24) | (s0 >> 40)) ^ s1 ^ (s1 << 16);
            state1 = (s1 << 37) | (s1 >> 27);
            return result;
        }

        private static ulong SplitMix(ref ulong x)
        {
            x += 0x9E3779B97F4A7C15UL;
            ulong z = x;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
    }
}
