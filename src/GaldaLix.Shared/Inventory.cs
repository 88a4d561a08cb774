using LiteNetLib.Utils;

namespace GaldaLix.Shared
{
    /// <summary>One slot. No item means Item None or a count of 0.</summary>
    public struct ItemStack
    {
        public ItemId Item;
        public int Count;

        /// <summary>Loaded rounds in a weapon's magazine.</summary>
        public int Ammo;

        /// <summary>Attachment in a weapon's single mod slot, None when bare.</summary>
        public ItemId Mod;

        /// <summary>Wear taken so far.</summary>
        public int Worn;

        public bool IsEmpty => Item == ItemId.None || Count <= 0;
    }

    /// <summary>A fixed row of slots: a player's bag, what they wear, or a container's stock.</summary>
    public sealed class Inventory
    {
        public readonly ItemStack[] Slots;

        public Inventory(int size)
        {
            Slots = new ItemStack[size];
        }

        public bool IsEmpty()
        {
            foreach (var s in Slots)
                if (!s.IsEmpty) return false;
            return true;
        }

        public int CountOf(ItemId item)
        {
            int n = 0;
            foreach (var s in Slots)
                if (!s.IsEmpty && s.Item == item) n += s.Count;
            return n;
        }

        public bool Has(ItemCost[] costs)
        {
            foreach (var c in costs)
                if (CountOf(c.Item) < c.Count) return false;
            return true;
        }

        public int Add(ItemId item, int count) => AddStack(new ItemStack { Item = item, Count = count });

        /// <summary>Tops up matching stacks first, then opens empty slots, each up to the item's
        /// stack size; a new slot keeps the stack's rounds, mod and wear. Returns how many did not fit.</summary>
        public int AddStack(ItemStack stack)
        {
            if (stack.IsEmpty) return 0;
            int cap = Items.Get(stack.Item).Stack;
            int left = stack.Count;
            for (int i = 0; i < Slots.Length && left > 0; i++)
            {
                ref ItemStack s = ref Slots[i];
                if (s.IsEmpty || s.Item != stack.Item || s.Count >= cap) continue;
                int put = System.Math.Min(left, cap - s.Count);
                s.Count += put;
                left -= put;
            }
            for (int i = 0; i < Slots.Length && left > 0; i++)
            {
                if (!Slots[i].IsEmpty) continue;
                Slots[i] = stack;
                Slots[i].Count = System.Math.Min(left, cap);
                left -= Slots[i].Count;
            }
            return left;
        }

        // Wire layout: a slot count, then per slot its item byte and, for a filled slot,
        // count, rounds, mod and wear. Write is the server's half of Read.
        public void Write(NetDataWriter w)
        {
            w.Put((byte)Slots.Length);
            foreach (var s in Slots)
            {
                if (s.IsEmpty)
                {
                    w.Put((byte)ItemId.None);
                    continue;
                }
                w.Put((byte)s.Item);
                w.Put(s.Count);
                w.Put((ushort)s.Ammo);
                w.Put((byte)s.Mod);
                w.Put((ushort)s.Worn);
            }
        }

        public static Inventory Read(NetDataReader r)
        {
            var inv = new Inventory(r.GetByte());
            for (int i = 0; i < inv.Slots.Length; i++)
            {
                var item = (ItemId)r.GetByte();
                if (item == ItemId.None) continue;
                inv.Slots[i] = new ItemStack
                {
                    Item = item, Count = r.GetInt(), Ammo = r.GetUShort(), Mod = (ItemId)r.GetByte(), Worn = r.GetUShort()
                };
            }
            return inv;
        }
    }
}
