namespace GaldaLix.Shared;

/// <summary>The burn and cook timers an oven keeps between one step and the next.</summary>
public sealed class OvenState
{
    public float FuelLeft;
    public float Progress;
    public bool StoppedFull;
    public readonly float[] SlotProgress = new float[Smelting.InputCount];
    public readonly ItemId[] SlotItem = new ItemId[Smelting.InputCount];
}

/// <summary>A furnace works its own stock and nothing else: three inputs over a fuel
/// slot, three outputs.
///
/// A campfire is the same machine; the oven kind changes neither the recipes nor the
/// burn time.</summary>
public static class Smelting
{
    public const ItemId Fuel = ItemId.Wood;

    public const int InputCount = 3;
    public const int OutputCount = 3;

    /// <summary>Slot 3 carries the fuel; the outputs begin at 4.</summary>
    public const int FuelSlot = InputCount;
    public const int FirstOutput = InputCount + 1;

    /// <summary>A furnace's stock is this many slots long.</summary>
    public const int Slots = InputCount + 1 + OutputCount;

    /// <summary>Four fragments make a steel ingot, and a steel ingot needs charcoal to
    /// pull it out of the ore.</summary>
    public const int SteelScrap = 4;

    public static float SecondsPerLog(StructureKind k) => 2f;

    /// <summary>Whether a slot is one of the three input slots.</summary>
    public static bool IsInput(int slot) => slot >= 0 && slot < InputCount;

    /// <summary>Whether a slot is one of the three output slots.</summary>
    public static bool IsOutput(int slot) => slot >= FirstOutput && slot < FirstOutput + OutputCount;

    /// <summary>What an input becomes; the oven kind makes no difference.</summary>
    public static ItemId Output(StructureKind oven, ItemId input)
    {
        _ = oven;
        return input switch
        {
            ItemId.MetalOre => ItemId.MetalFragments,
            ItemId.SulfurOre => ItemId.Sulfur,
            ItemId.RawMeat => ItemId.CookedMeat,
            ItemId.Tuber => ItemId.BakedTuber,
            ItemId.MetalFragments => ItemId.Steel,
            _ => ItemId.None,
        };
    }

    public static float CookSeconds(ItemId input) => input switch
    {
        ItemId.MetalOre => 2f,
        ItemId.SulfurOre => 1.5f,
        ItemId.RawMeat => 3f,
        ItemId.Tuber => 3f,
        ItemId.MetalFragments => 6f,
        _ => 0f,
    };

    public static int InputPer(ItemId input) => input == ItemId.MetalFragments ? SteelScrap : 1;

    /// <summary>Whether a slot takes this item at all.</summary>
    public static bool Accepts(int slot, ItemId item)
    {
        if (item == ItemId.None)
        {
            return true;
        }
        if (IsInput(slot))
        {
            return Output(StructureKind.Furnace, item) != ItemId.None;
        }
        return slot == FuelSlot && item == Fuel;
    }

    /// <summary>Merges a stack into a furnace's input and fuel slots, refilling a
    /// matching stack before it opens an empty one — the same order a carried stack
    /// takes in a chest. Returns how many did not fit.</summary>
    public static int AddRouted(Inventory inv, ItemStack stack)
    {
        int left = stack.Count;
        int cap = Items.Get(stack.Item).Stack;
        for (int pass = 0; pass < 2 && left > 0; pass++)
        {
            for (int i = 0; i <= FuelSlot && i < inv.Slots.Length && left > 0; i++)
            {
                if (!Accepts(i, stack.Item))
                {
                    continue;
                }
                ref ItemStack slot = ref inv.Slots[i];
                if (pass == 0 && !slot.IsEmpty && slot.Item == stack.Item && slot.Count < cap)
                {
                    int put2 = System.Math.Min(left, cap - slot.Count);
                    slot.Count += put2;
                    left -= put2;
                }
                else if (pass == 1 && slot.IsEmpty)
                {
                    int put2 = System.Math.Min(left, cap);
                    slot = new ItemStack { Item = stack.Item, Count = put2 };
                    left -= put2;
                }
            }
        }
        return left;
    }

    /// <summary>Room for <paramref name="n"/> of an item in the output slots, which
    /// matching stacks may make whole.</summary>
    public static bool RoomFor(Inventory inv, ItemId item, int n = 1)
    {
        int cap = Items.Get(item).Stack;
        int room = 0;
        for (int i = FirstOutput; i < inv.Slots.Length; i++)
        {
            var slot = inv.Slots[i];
            if (slot.IsEmpty)
            {
                room += cap;
            }
            else if (slot.Item == item)
            {
                room += cap - slot.Count;
            }
            if (room >= n)
            {
                return true;
            }
        }
        return false;
    }

    private static void AddOutput(Inventory inv, ItemId item, int n)
    {
        var st = new ItemStack { Item = item, Count = n };
        AddOutputStack(inv, ref st);
    }

    /// <summary>Files a stack into the output slots up to what they hold.</summary>
    private static void AddOutputStack(Inventory inv, ref ItemStack st)
    {
        int cap = Items.Get(st.Item).Stack;
        for (int pass = 0; pass < 2 && st.Count > 0; pass++)
        {
            for (int i = FirstOutput; i < inv.Slots.Length && st.Count > 0; i++)
            {
                ref ItemStack slot = ref inv.Slots[i];
                if (pass == 0 && !slot.IsEmpty && slot.Item == st.Item && slot.Count < cap)
                {
                    int put2 = System.Math.Min(st.Count, cap - slot.Count);
                    slot.Count += put2;
                    st.Count -= put2;
                }
                else if (pass == 1 && slot.IsEmpty)
                {
                    slot = st;
                    slot.Count = System.Math.Min(st.Count, cap);
                    st.Count -= slot.Count;
                }
            }
        }
    }

    private static int OutputCountOf(Inventory inv, ItemId item)
    {
        int n = 0;
        for (int i = FirstOutput; i < inv.Slots.Length; i++)
        {
            if (inv.Slots[i].Item == item)
            {
                n += inv.Slots[i].Count;
            }
        }
        return n;
    }

    private static void RemoveOutput(Inventory inv, ItemId item, int n)
    {
        for (int i = inv.Slots.Length - 1; i >= FirstOutput && n > 0; i--)
        {
            ref ItemStack slot = ref inv.Slots[i];
            if (slot.Item != item)
            {
                continue;
            }
            int take = System.Math.Min(n, slot.Count);
            slot.Count -= take;
            n -= take;
            if (slot.Count <= 0)
            {
                slot = default;
            }
        }
    }

    /// <summary>Whether the fuel slot or the oven's own burn can still pay for work.</summary>
    public static bool HasFuel(Inventory inv, OvenState st) =>
        st.FuelLeft > 0f || (inv.Slots.Length > FuelSlot && inv.Slots[FuelSlot].Item == ItemId.Wood
            && inv.Slots[FuelSlot].Count > 0);

    /// <summary>Whether a slot holds work the oven can and should do now.</summary>
    public static bool CanCook(Inventory inv, int slot)
    {
        if (inv.Slots.Length < Slots)
        {
            return false;
        }
        var st = inv.Slots[slot];
        if (st.IsEmpty)
        {
            return false;
        }
        var output = Output(StructureKind.Furnace, st.Item);
        if (output == ItemId.None || st.Count < InputPer(st.Item))
        {
            return false;
        }
        // Steel also takes a charcoal out of the outputs, so it only starts when there
        // is one there.
        if (output == ItemId.Steel && OutputCountOf(inv, ItemId.Charcoal) < 1)
        {
            return false;
        }
        return RoomFor(inv, output);
    }

    /// <summary>Runs a furnace for a span of time, lighting itself from the fuel slot
    /// when it has nothing left burning, then pulls in what it can cook.
    ///
    /// Returns whether the oven is burning.</summary>
    public static bool Step(StructureKind kind, Inventory inv, OvenState st, float dt, out bool changed)
    {
        changed = false;
        if (inv.Slots.Length < Slots)
        {
            return false;
        }

        // A log is only lit when there is room for the charcoal it leaves behind.
        if (st.FuelLeft <= 0f)
        {
            ref ItemStack fuel = ref inv.Slots[FuelSlot];
            if (fuel.Item != Fuel || fuel.Count <= 0)
            {
                st.StoppedFull = false;
                return false;
            }
            if (!RoomFor(inv, ItemId.Charcoal))
            {
                st.StoppedFull = true;
                return false;
            }
            if (--fuel.Count <= 0)
            {
                fuel = default;
            }
            AddOutput(inv, ItemId.Charcoal, 1);
            st.FuelLeft += SecondsPerLog(kind);
            changed = true;
        }
        st.FuelLeft -= dt;

        for (int i = 0; i < InputCount; i++)
        {
            ItemId input = inv.Slots[i].IsEmpty ? ItemId.None : inv.Slots[i].Item;
            if (input != st.SlotItem[i])
            {
                // A different stack took the slot — a half-timed ore must not pay for the
                // first of the metal that follows it.
                st.SlotItem[i] = input;
                st.SlotProgress[i] = 0f;
            }
            if (!CanCook(inv, i))
            {
                continue;
            }
            st.SlotProgress[i] += dt;
            float need = CookSeconds(input);
            if (st.SlotProgress[i] < need)
            {
                continue;
            }
            st.SlotProgress[i] -= need;
            var result = Output(kind, input);
            ref ItemStack src = ref inv.Slots[i];
            src.Count -= InputPer(input);
            if (src.Count <= 0)
            {
                src = default;
            }
            // Steel spends a charcoal in the same move.
            if (result == ItemId.Steel)
            {
                RemoveOutput(inv, ItemId.Charcoal, 1);
            }
            AddOutput(inv, result, 1);
            changed = true;
        }
        return true;
    }

    /// <summary>Converts a stock to the furnace layout: inputs and fuel are routed by
    /// item, the rest goes to the outputs, and whatever fits nowhere is handed back in
    /// <paramref name="leftover"/> so it can be spilled rather than destroyed.</summary>
    public static Inventory Relayout(Inventory old, out Inventory leftover)
    {
        leftover = new Inventory(System.Math.Max(1, old.Slots.Length));
        var installed = new Inventory(Slots);
        foreach (var stack in old.Slots)
        {
            if (stack.IsEmpty)
            {
                continue;
            }
            var rest = stack;
            rest.Count = AddRouted(installed, stack);
            if (rest.Count > 0)
            {
                AddOutputStack(installed, ref rest);
            }
            if (rest.Count > 0)
            {
                leftover.AddStack(rest);
            }
        }
        return installed;
    }
}
