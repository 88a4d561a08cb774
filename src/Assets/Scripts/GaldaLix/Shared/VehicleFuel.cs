using System;

namespace GaldaLix.Shared
{
    /// <summary>
    /// Vehicle fuel: a dedicated tank SLOT on the truck (right after the trunk grid,
    /// one LowGradeFuel pile capped at the stack size). Everything is math over the
    /// Inventory grid. Legacy trunk fuel migrates into the slot when it's empty.
    /// Pure: no sim, no net, no Unity.
    /// </summary>
    public static class VehicleFuel
    {
        public const ItemId Fuel = ItemId.LowGradeFuel;

        /// <summary>Tank slots a container of this kind grows (only the truck has one).</summary>
        public static int TankSlots(VehicleKind k) => k == VehicleKind.Truck ? 1 : 0;

        public static bool HasTank(VehicleKind k) => TankSlots(k) > 0;

        /// <summary>Carried slots plus the tank (the container UI's cell count).</summary>
        public static int ContainerSlots(VehicleKind k) => VehicleDefs.SlotsOf(k) + TankSlots(k);

        /// <summary>The tank's slot index (right after the trunk grid), or -1 when none.</summary>
        public static int TankSlot(VehicleKind k) => HasTank(k) ? VehicleDefs.SlotsOf(k) : -1;

        public static bool IsTankSlot(VehicleKind k, int slot) => slot >= 0 && slot == TankSlot(k);

        /// <summary>
        /// Only fuel may sit in the tank slot (an empty stack is how it's emptied).
        /// </summary>
        public static bool Accepts(VehicleKind k, int slot, ItemId item)
            => !IsTankSlot(k, slot) || item == Fuel || item == ItemId.None;

        /// <summary>Fuel actually in the tank (0 with no tank or an empty/other slot).</summary>
        public static int InTank(Inventory inv, VehicleKind k)
        {
            int i = TankSlot(k);
            if (i < 0 || inv == null || i >= inv.Slots.Length || inv.Slots[i].Item != Fuel)
                return 0;
            return inv.Slots[i].Count;
        }

        /// <summary>Burn one tank unit; false when the tank is empty.</summary>
        public static bool TakeOne(Inventory inv, VehicleKind k)
        {
            int i = TankSlot(k);
            if (InTank(inv, k) <= 0)
                return false;
            ref ItemStack s = ref inv.Slots[i];
            if (--s.Count <= 0)
                s = default;
            return true;
        }

        /// <summary>
        /// Route items into the vehicle: fuel goes into the tank slot first (up to the
        /// stack limit) with the overflow into the carried grid; anything else goes
        /// to the carried grid. Returns what didn't fit.
        /// </summary>
        public static int AddRouted(Inventory inv, VehicleKind k, ItemStack s)
        {
            if (s.IsEmpty)
                return 0;
            int tank = TankSlot(k);
            if (tank < 0 || tank >= inv.Slots.Length)
                return inv.AddStack(s);
            int count = s.Count;
            int limit = Items.Get(Fuel).Stack;
            // A fuel pile tops up the tank FIRST.
            if (s.Item == Fuel)
            {
                ref ItemStack cur = ref inv.Slots[tank];
                if (cur.IsEmpty)
                    cur = new ItemStack { Item = Fuel, Count = 0 };
                if (cur.Item == Fuel)
                {
                    int top = Math.Min(count, limit - cur.Count);
                    cur.Count += top;
                    count -= top;
                    if (cur.Count <= 0)
                        cur = default;
                }
                if (count <= 0)
                    return 0;
            }
            // Inventory.Add merges matching piles ANYWHERE in the grid, so the tank slot
            // is shown as a full fuel pile for the duration of the add and restored after.
            var saved = inv.Slots[tank];
            inv.Slots[tank] = new ItemStack { Item = Fuel, Count = limit };
            if (s.Item == Fuel)
                count = inv.Add(Fuel, count);   // top-up done above; remainder to the grid
            else
                count = inv.AddStack(s);        // non-fuel goes to the grid as ever
            inv.Slots[tank] = saved;
            return count;
        }

        /// <summary>
        /// Pull fuel out of the carried grid into the tank slot. Returns how much moved.
        /// Idempotent: once the tank is full or holds something else nothing moves.
        /// </summary>
        public static int MigrateTrunkFuel(Inventory inv, VehicleKind k)
        {
            int tank = TankSlot(k);
            if (tank < 0 || inv == null || tank >= inv.Slots.Length)
                return 0;
            int limit = Items.Get(Fuel).Stack;
            int cap = 0;
            for (int i = 0; i < tank; i++)
            {
                if (inv.Slots[i].Item != Fuel)
                    continue;
                ref ItemStack t = ref inv.Slots[tank];
                if (!t.IsEmpty && t.Item != Fuel)
                    break;              // the tank holds something else — leave it be
                int have = t.IsEmpty ? 0 : t.Count;
                int take = Math.Min(inv.Slots[i].Count, limit - have);
                if (take <= 0)
                    break;              // tank full
                t = new ItemStack { Item = Fuel, Count = have + take };
                inv.Slots[i].Count -= take;
                cap += take;
                if (inv.Slots[i].Count <= 0)
                    inv.Slots[i] = default;
            }
            return cap;
        }

        /// <summary>
        /// Estimated drive time in seconds on stored fuel (items in tank + what is
        /// burning): one unit lasts 10s.
        /// </summary>
        public static float Seconds(int items, float burning)
        {
            return items * 10f + Math.Max(0f, burning);
        }

        /// <summary>Gauge fraction 0..1 against one full tank.</summary>
        public static float Gauge(int items, float burning)
        {
            float cap = (Items.Get(Fuel).Stack + 1) * 10f;   // stack + the unit burning
            return Math.Clamp(Seconds(items, burning) / cap, 0f, 1f);
        }
    }
}
