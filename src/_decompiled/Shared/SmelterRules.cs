using System;

namespace GaldaLix.Shared
{
    // Плавильня. Два слота на станок: запертый ящик и синее топливо. Положил ящик и топливо —
    // топи: идёт нагрев, по его концу ящик вскрывается. Нет ящика или нет топлива — не горит.
    public static class SmelterRules
    {
        public const int CrateSlot = 0, FuelSlot = 1, Slots = 2;
        public const float StrongboxRespawnSeconds = 15 * 60, FuelRespawnSeconds = 5 * 60;

        public static SmelterProfile Profile(int index) => Profiles[index >= 0 && index < Profiles.Length ? index : 0];

        public static bool IsSmelterThing(StructureKind k) =>
            k == StructureKind.Smelter || k == StructureKind.Strongbox || k == StructureKind.BlueFuelCan;

        // Готовый ящик и топливо лежат на земле; подобранные, они дают свой предмет.
        public static ItemId PickupItem(StructureKind k) => k switch
        {
            StructureKind.BlueFuelCan => ItemId.BlueFuel,
            StructureKind.Strongbox => ItemId.LockedCrate,
            _ => ItemId.None,
        };

        // Левая клетка — только ящик, правая — только топливо. Перепутать нельзя: предмет, просто
        // ушедший в «чужую» клетку, завис бы до смерти станка.
        public static bool Accepts(int slot, ItemId item) =>
            item == ItemId.None || (slot == CrateSlot && item == ItemId.LockedCrate) || (slot == FuelSlot && item == ItemId.BlueFuel);

        // Отказ владельцу словами, а не безмолвным «не лезет»: игрок должен знать, ЧТО положил не туда.
        public static string Refusal(int slot, ItemId item)
        {
            if (Accepts(slot, item)) return null;
            if (item == ItemId.LockedCrate) return "Запертый ящик — в левую клетку";
            if (item == ItemId.BlueFuel) return "Синее топливо — в правую клетку";
            return "Плавильня берёт только запертый ящик и синее топливо";
        }

        // null — можно греть, иначе — причина.
        public static string CannotStart(Inventory inv, SmelterProfile p)
        {
            if (inv == null || inv.Slots.Length < Slots) return "Плавильня неисправна";
            if (inv.Slots[CrateSlot].IsEmpty || inv.Slots[CrateSlot].Item != ItemId.LockedCrate)
                return "Нужен запертый ящик: положите его в левую клетку";
            var fuel = inv.Slots[FuelSlot];
            if (fuel.IsEmpty || fuel.Item != ItemId.BlueFuel || fuel.Count < p.FuelPerRun)
                return "Нужно синее топливо: " + p.FuelPerRun + " канистры в правую клетку";
            return null;
        }

        public static bool Start(Inventory inv, SmelterState st, SmelterProfile p)
        {
            if (st.Running || CannotStart(inv, p) != null) return false;
            ref var fuel = ref inv.Slots[FuelSlot];
            fuel.Count -= p.FuelPerRun;
            if (fuel.Count <= 0) fuel = default;
            st.Running = true;
            st.Heat = 0f;
            return true;
        }

        public static SmelterStep Step(Inventory inv, SmelterState st, SmelterProfile p, float dt)
        {
            if (!st.Running) return SmelterStep.Idle;
            // Ящик из левой клетки вынули — рабочий цикл уже начат, не полыхает вхолостую.
            if (inv.Slots[CrateSlot].IsEmpty || inv.Slots[CrateSlot].Item != ItemId.LockedCrate)
            {
                st.Running = false;
                st.Heat = 0f;
                return SmelterStep.Aborted;
            }
            st.Heat += dt;
            if (st.Heat < p.HeatSeconds) return SmelterStep.Heating;
            ref var s = ref inv.Slots[CrateSlot];
            s.Count--;
            if (s.Count <= 0) s = default;
            st.Running = false;
            st.Heat = 0f;
            return SmelterStep.Done;
        }

        // Для сети: 0..100 ровно по циклу нагрева.
        public static byte HeatByte(SmelterState st, SmelterProfile p)
            => (byte)Math.Clamp((int)(st.Heat / p.HeatSeconds * 100f), 0, 100);

        // Для глаза: 0..1 из присланного значения.
        public static float Heat01(Structure s) => Math.Clamp(s.Lock / 100f, 0f, 1f);

        // Точка спереди плавильни, по её повороту.
        public static void LootPoint(Structure s, out float x, out float z)
        {
            var r = (s.Edge & 3) * MathF.PI / 2f;
            const float out_ = 1.72f; // от осевой до лючка
            x = s.X + MathF.Sin(r) * out_;
            z = s.Z + MathF.Cos(r) * out_;
        }

        public static string Hint(Structure s)
            => !s.Open
                ? "Большая плавильня: запертый ящик + синее топливо"
                : "Плавильня греется: " + (int)(Heat01(s) * 100f) + "% — ящик вот-вот вскроется";

        private static LootEntry E(ItemId item, int min, int max, float w) => new LootEntry(item, min, max, w);

        // Стальной ящик: железо и патроны всегда, плюс 3–4 броска из пула.
        public static readonly LootTable StrongboxTable = new LootTable
        {
            Always = new[] { E(ItemId.Scrap, 40, 70, 1), E(ItemId.RifleAmmo, 20, 40, 1) },
            RollsMin = 3, RollsMax = 4, FlaskWaterMax = 5,
            Pool = new[]
            {
                E(ItemId.AssaultRifle, 1, 1, 3), E(ItemId.Rifle, 1, 1, 4), E(ItemId.DrumSmg, 1, 1, 3),
                E(ItemId.MachineGun, 1, 1, 1), E(ItemId.RocketLauncher, 1, 1, 0.8f), E(ItemId.Rocket, 1, 2, 2),
                E(ItemId.BlastCharge, 1, 2, 2.5f),
                E(ItemId.MetalHelmet, 1, 1, 3), E(ItemId.MetalChest, 1, 1, 3),
                E(ItemId.TacticalGloves, 1, 1, 2), E(ItemId.MilitaryBoots, 1, 1, 2),
                E(ItemId.Scope, 1, 1, 2), E(ItemId.HoloSight, 1, 1, 3),
                E(ItemId.MedKit, 2, 3, 4), E(ItemId.Electronics, 2, 4, 4), E(ItemId.RifleFrame, 1, 2, 4),
                E(ItemId.Steel, 10, 20, 3), E(ItemId.Ammo50, 8, 16, 3),
            },
        };

        public static readonly SmelterProfile[] Profiles =
        {
            new SmelterProfile { Name = "Большая плавильня", FuelPerRun = 2, HeatSeconds = 75f, Loot = StrongboxTable },
        };
    }
}
