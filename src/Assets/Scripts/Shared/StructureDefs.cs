/*
 * Static rule tables that classify StructureKind values and turn a kind, a BuildGrade and current
 * HP into build, upgrade, door-upgrade and repair prices, maximum HP and display names. Graded
 * kinds are priced through a per-kind unit count: MaxHp multiplies it by a per-grade HP figure,
 * and UpgradeCost multiplies it by a per-grade material rate. RepairCost then scales the current
 * grade's price by the missing share of MaxHp. Kinds without grades fall back to the fixed
 * CostTable and a flat HP switch. The predicates build on each other, mainly through Square,
 * IsWallLike, IsStairs and IsDoor, so editing one set changes every predicate and price that calls
 * it.
 */
using System;
using System.Collections.Generic;

namespace GaldaLix.Shared
{
    /// <summary>
    /// База данных построек: цена постройки, улучшения и ремонта, максимальный HP
    /// и названия. Единый источник и для сервера, и для клиента, чтобы счёт совпадал.
    /// </summary>
    public static class StructureDefs
    {
        /// <summary>Высший грейд улучшения.</summary>
        public const BuildGrade TopGrade = BuildGrade.Steel;

        // Цена постройки. Улучшение грейда считается отдельно (см. UpgradeCost).
        private static readonly Dictionary<StructureKind, ItemCost[]> CostTable =
            new Dictionary<StructureKind, ItemCost[]>
            {
                { StructureKind.Foundation, new[] { new ItemCost(ItemId.Wood, 40) } },
                { StructureKind.Wall, new[] { new ItemCost(ItemId.Wood, 30) } },
                { StructureKind.Stairs, new[] { new ItemCost(ItemId.Wood, 25) } },
                { StructureKind.StairsU, new[] { new ItemCost(ItemId.Wood, 25) } },
                { StructureKind.StairsL, new[] { new ItemCost(ItemId.Wood, 15) } },
                { StructureKind.Floor, new[] { new ItemCost(ItemId.Wood, 25) } },
                { StructureKind.Roof, new[] { new ItemCost(ItemId.Wood, 30) } },
                // Крыши: скат, угол скатной крыши и фронтон.
                { StructureKind.RoofPitch, new[] { new ItemCost(ItemId.Wood, 20) } },
                { StructureKind.RoofHip, new[] { new ItemCost(ItemId.Wood, 13) } },
                { StructureKind.GableWall, new[] { new ItemCost(ItemId.Wood, 15) } },
                // Треугольные.
                { StructureKind.TriFoundation, new[] { new ItemCost(ItemId.Wood, 35) } },
                { StructureKind.Door, new[] { new ItemCost(ItemId.Wood, 40), new ItemCost(ItemId.MetalOre, 5) } },
                { StructureKind.MetalDoor, new[] { new ItemCost(ItemId.MetalFragments, 150), new ItemCost(ItemId.Wood, 20) } },
                { StructureKind.ArmoredDoor, new[] { new ItemCost(ItemId.MetalFragments, 300), new ItemCost(ItemId.SheetMetal, 4), new ItemCost(ItemId.Gear, 2) } },
                { StructureKind.Doorway, new[] { new ItemCost(ItemId.Wood, 30) } },
                { StructureKind.WindowWall, new[] { new ItemCost(ItemId.Wood, 30) } },
                { StructureKind.LowWall, new[] { new ItemCost(ItemId.Wood, 15) } },
                { StructureKind.GarageFrame, new[] { new ItemCost(ItemId.Wood, 25) } },
                { StructureKind.DoubleDoorway, new[] { new ItemCost(ItemId.Wood, 25) } },
                { StructureKind.GarageDoor, new[] { new ItemCost(ItemId.GarageDoor, 1) } },
                { StructureKind.DoubleDoor, new[] { new ItemCost(ItemId.Wood, 70), new ItemCost(ItemId.MetalOre, 10) } },
                { StructureKind.DoubleMetalDoor, new[] { new ItemCost(ItemId.MetalFragments, 250), new ItemCost(ItemId.Wood, 30) } },
                { StructureKind.WindowBars, new[] { new ItemCost(ItemId.MetalFragments, 40) } },
                { StructureKind.Embrasure, new[] { new ItemCost(ItemId.MetalFragments, 100) } },
                { StructureKind.Shutters, new[] { new ItemCost(ItemId.Wood, 40) } },
                { StructureKind.Box, new[] { new ItemCost(ItemId.Wood, 50) } },
                { StructureKind.Bag, new[] { new ItemCost(ItemId.Cloth, 20) } },
                { StructureKind.Cupboard, new[] { new ItemCost(ItemId.Wood, 100), new ItemCost(ItemId.Stone, 50) } },
                { StructureKind.Furnace, new[] { new ItemCost(ItemId.Stone, 150), new ItemCost(ItemId.Wood, 50) } },
                { StructureKind.Workbench1, new[] { new ItemCost(ItemId.Wood, 200), new ItemCost(ItemId.Stone, 50) } },
                { StructureKind.LargeBox, new[] { new ItemCost(ItemId.Wood, 200), new ItemCost(ItemId.MetalFragments, 25) } },
                { StructureKind.Turret, new[] { new ItemCost(ItemId.Turret, 1) } },
            };

        /// <summary>null — вещь непостроечная.</summary>
        public static ItemCost[] Cost(StructureKind k)
        {
            // Kinds missing from CostTable, such as TriFloor, TriRoof, StairsShort, Campfire and
            // the second and third workbench, yield null. The returned array is the one stored in
            // the table, not a copy, so callers must not change its entries.
            return CostTable.TryGetValue(k, out var c) ? c : null;
        }

        /// <summary>Вид с грейдами (HP, ремонт и улучшение зависят от грейда):
        /// фундамент, перекрытие, крыша, лестницы, стены, треугольные и скаты.</summary>
        public static bool IsGraded(StructureKind k) =>
            k == StructureKind.Foundation || k == StructureKind.Floor
            || k == StructureKind.Roof || IsStairs(k) || IsWallLike(k)
            || IsTri(k) || IsPitched(k);

        /// <summary>Скаты: скатная крыша и её угол.</summary>
        public static bool IsPitched(StructureKind k) =>
            k == StructureKind.RoofPitch || k == StructureKind.RoofHip;

        /// <summary>Любая крыша: квадратная, треугольная или скатная.</summary>
        public static bool IsAnyRoof(StructureKind k) => Square(k) == StructureKind.Roof;

        /// <summary>Несущая стена: всё стеновое, кроме низкой стены и фронтона.</summary>
        public static bool Carries(StructureKind k) =>
            IsWallLike(k) && k != StructureKind.LowWall && k != StructureKind.GableWall;

        /// <summary>Оконные вставки: решётка и бойница.</summary>
        public static bool IsWindowInsert(StructureKind k) =>
            k == StructureKind.WindowBars || k == StructureKind.Embrasure;

        /// <summary>Вставляется в проём: дверь или оконная вставка.</summary>
        public static bool InOpening(StructureKind k) =>
            IsDoor(k) || IsWindowInsert(k);

        /// <summary>Модуль проёма, в который ставится эта вставка; None — не вставка.</summary>
        public static StructureKind FrameOf(StructureKind k)
        {
            // The explicit cases come before the door fallback. So Shutters, which IsDoor counts
            // as a door, maps to WindowWall rather than Doorway. Door, MetalDoor and ArmoredDoor
            // fall through to Doorway. Every non-None result is one of the four kinds IsFrame
            // accepts.
            switch (k)
            {
                case StructureKind.GarageDoor: return StructureKind.GarageFrame;
                case StructureKind.DoubleDoor:
                case StructureKind.DoubleMetalDoor: return StructureKind.DoubleDoorway;
                case StructureKind.WindowBars:
                case StructureKind.Embrasure:
                case StructureKind.Shutters: return StructureKind.WindowWall;
                default: return IsDoor(k) ? StructureKind.Doorway : StructureKind.None;
            }
        }

        /// <summary>Модуль с проёмом: дверной, двойной, гаражный и оконный.</summary>
        public static bool IsFrame(StructureKind k) =>
            k == StructureKind.Doorway || k == StructureKind.GarageFrame
            || k == StructureKind.DoubleDoorway || k == StructureKind.WindowWall;

        /// <summary>Можно запереть кодом: любая дверь, кроме ставней.</summary>
        public static bool HasLock(StructureKind k) =>
            IsDoor(k) && k != StructureKind.Shutters;

        /// <summary>
        /// These are exactly the doors that FrameOf sends to Doorway through its default branch.
        /// </summary>
        public static bool IsSingleDoor(StructureKind k)
        {
            return k == StructureKind.Door || k == StructureKind.MetalDoor
                || k == StructureKind.ArmoredDoor;
        }

        /// <summary>Треугольные модули: фундамент, перекрытие, крыша.</summary>
        public static bool IsTri(StructureKind k) =>
            k == StructureKind.TriFoundation || k == StructureKind.TriFloor || k == StructureKind.TriRoof;

        /// <summary>Квадратный вид, которому равен модуль: треугольники — своим
        /// квадратным аналогам, скаты — крыше.</summary>
        public static StructureKind Square(StructureKind k)
        {
            // Example: RoofHip and TriRoof both return Roof, which lets IsAnyRoof and IsDeck treat
            // every roof shape alike. Kinds that are neither triangular nor pitched, Roof
            // included, come back unchanged.
            if (k == StructureKind.TriRoof || k == StructureKind.RoofPitch
                || k == StructureKind.RoofHip) return StructureKind.Roof;
            if (k == StructureKind.TriFloor) return StructureKind.Floor;
            if (k == StructureKind.TriFoundation) return StructureKind.Foundation;
            return k;
        }

        /// <summary>Горизонтальная плита: фундамент, перекрытие или крыша любой формы.</summary>
        public static bool IsDeck(StructureKind k)
        {
            // Because the kind passes through Square first, TriFoundation, TriFloor, TriRoof,
            // RoofPitch and RoofHip all count as decks.
            StructureKind s = Square(k);
            return s == StructureKind.Foundation || s == StructureKind.Floor || s == StructureKind.Roof;
        }

        /// <summary>
        /// These four stair kinds feed IsGraded, Indestructible, CanUpgrade, IsFullStairs and
        /// CanRotate. Retired maps three of them back to Stairs.
        /// </summary>
        public static bool IsStairs(StructureKind k)
        {
            return k == StructureKind.Stairs || k == StructureKind.StairsU
                || k == StructureKind.StairsL || k == StructureKind.StairsShort;
        }

        /// <summary>Снятые с производства лестницы заменяются обычной.</summary>
        public static StructureKind Retired(StructureKind k)
        {
            // Example: StairsShort becomes Stairs. Every other kind, Stairs included, is returned
            // as is.
            return k == StructureKind.StairsU || k == StructureKind.StairsL
                || k == StructureKind.StairsShort ? StructureKind.Stairs : k;
        }

        /// <summary>
        /// Every stair kind counts as indestructible, and no other kind does.
        /// </summary>
        public static bool Indestructible(StructureKind k) => IsStairs(k);

        /// <summary>Улучшается всё с грейдами, кроме лестниц.</summary>
        public static bool CanUpgrade(StructureKind k)
        {
            // Stairs are excluded here even though IsGraded includes them. Their HP and repair
            // price still follow their grade, but CanUpgrade is false for them.
            return IsGraded(k) && !IsStairs(k);
        }

        /// <summary>Лестница полной высоты: любая, кроме короткой.</summary>
        public static bool IsFullStairs(StructureKind k) =>
            IsStairs(k) && k != StructureKind.StairsShort;

        /// <summary>Можно поворачивать при установке.</summary>
        public static bool CanRotate(StructureKind k)
        {
            // Pieces that can be turned: stairs, box, cupboard, turret, pitched roof pieces, gable
            // wall and every kind in the Furnace..LargeBox range. Walls, doors and square or
            // triangular decks are not among them.
            return IsStairs(k) || k == StructureKind.Box || k == StructureKind.Cupboard
                || IsCraftDeployable(k) || k == StructureKind.Turret || IsPitched(k)
                || k == StructureKind.GableWall;
        }

        /// <summary>Ставится из инвентаря или лежит в мире как объект, а не постройка.</summary>
        public static bool IsDeployable(StructureKind k)
        {
            // Apart from the kinds named here, the answer depends on Loot's drop-bag and
            // world-loot predicates.
            return k == StructureKind.Box || k == StructureKind.Bag
                || k == StructureKind.Cupboard || Loot.IsDropBag(k) || IsCraftDeployable(k)
                || Loot.IsWorldLoot(k) || k == StructureKind.Turret;
        }

        /// <summary>Станки и ящики, которые ставятся из инвентаря: от печи до большого ящика.</summary>
        public static bool IsCraftDeployable(StructureKind k)
        {
            // This is a range over the declaration order of StructureKind. Every kind declared
            // between Furnace and LargeBox is included, so reordering or inserting enum members
            // changes the result.
            return k >= StructureKind.Furnace && k <= StructureKind.LargeBox;
        }

        /// <summary>
        /// Shutters count as a door here, which puts them in InOpening. HasLock and FrameOf treat
        /// them differently from the other doors.
        /// </summary>
        public static bool IsDoor(StructureKind k) =>
            k == StructureKind.Door || k == StructureKind.MetalDoor
            || k == StructureKind.ArmoredDoor || k == StructureKind.GarageDoor
            || k == StructureKind.DoubleDoor || k == StructureKind.DoubleMetalDoor
            || k == StructureKind.Shutters;

        /// <summary>Следующая по качеству дверь того же проёма. None — максимум.</summary>
        public static StructureKind DoorUpgrade(StructureKind k)
        {
            // Only three doors have a next step: Door goes to MetalDoor and then to ArmoredDoor,
            // and DoubleDoor goes to DoubleMetalDoor. ArmoredDoor, DoubleMetalDoor, GarageDoor and
            // Shutters return None.
            switch (k)
            {
                case StructureKind.DoubleDoor: return StructureKind.DoubleMetalDoor;
                case StructureKind.MetalDoor: return StructureKind.ArmoredDoor;
                case StructureKind.Door: return StructureKind.MetalDoor;
                default: return StructureKind.None;
            }
        }

        /// <summary>Цена апгрейда двери. Null — апгрейда нет.</summary>
        public static ItemCost[] DoorUpgradeCost(StructureKind k)
        {
            // The price is chosen by the target door, so it covers one step only. Example: a Door
            // pays 150 metal fragments to become a MetalDoor. Each call builds a fresh array.
            switch (DoorUpgrade(k))
            {
                case StructureKind.MetalDoor:
                    return new[] { new ItemCost(ItemId.MetalFragments, 150) };
                case StructureKind.ArmoredDoor:
                    return new[] { new ItemCost(ItemId.MetalFragments, 150), new ItemCost(ItemId.SheetMetal, 4), new ItemCost(ItemId.Gear, 2) };
                case StructureKind.DoubleMetalDoor:
                    return new[] { new ItemCost(ItemId.MetalFragments, 250) };
                default:
                    return null;
            }
        }

        /// <summary>
        /// All seven of these kinds are graded through IsGraded. Carries drops LowWall and
        /// GableWall from this set.
        /// </summary>
        public static bool IsWallLike(StructureKind k)
        {
            // Стены, фронтон и модули проёмов.
            return k == StructureKind.Wall || k == StructureKind.Doorway
                || k == StructureKind.WindowWall || k == StructureKind.LowWall
                || k == StructureKind.GableWall || k == StructureKind.GarageFrame
                || k == StructureKind.DoubleDoorway;
        }

        /// <summary>Число единиц, из которых складываются HP и цена улучшения.
        /// 0 — вид без грейдов.</summary>
        private static int Units(StructureKind k)
        {
            // One number sets both HP and upgrade price. Example: a Wall has 4 units, so at Metal
            // it has 4 × 300 = 1200 HP, and upgrading it to Metal costs 4 × 15 = 60 metal
            // fragments. Every kind IsGraded accepts has an entry here. A graded kind left out
            // would get 0 HP at every grade and a null upgrade and repair price.
            switch (k)
            {
                case StructureKind.Foundation: return 4;
                case StructureKind.Wall: return 4;
                case StructureKind.Doorway: return 3;
                case StructureKind.WindowWall: return 3;
                case StructureKind.LowWall: return 2;
                case StructureKind.Floor: return 3;
                case StructureKind.Roof: return 3;
                case StructureKind.TriFoundation: return 2;
                case StructureKind.TriFloor: return 2;
                case StructureKind.TriRoof: return 2;
                case StructureKind.Stairs: return 3;
                case StructureKind.StairsU: return 4;
                case StructureKind.StairsL: return 4;
                case StructureKind.StairsShort: return 2;
                case StructureKind.RoofPitch: return 3;
                case StructureKind.RoofHip: return 3;
                case StructureKind.GableWall: return 2;
                case StructureKind.GarageFrame: return 3;
                case StructureKind.DoubleDoorway: return 3;
                default: return 0;
            }
        }

        /// <summary>HP одной единицы на грейде.</summary>
        private static float HpPerUnit(BuildGrade g)
        {
            // Straw and any value not named below get 15 per unit. MaxHp(StructureKind) uses the
            // same figure for graded kinds asked about without a grade.
            switch (g)
            {
                case BuildGrade.Wood: return 70f;
                case BuildGrade.Stone: return 150f;
                case BuildGrade.Metal: return 300f;
                case BuildGrade.Steel: return 500f;
                default: return 15f;
            }
        }

        /// <summary>Цена улучшения до грейда g: дерево 25, камень 50, металл 15,
        /// сталь 5 за единицу; для соломы — цена постройки. Null — вид без грейдов.</summary>
        public static ItemCost[] UpgradeCost(StructureKind k, BuildGrade g)
        {
            int units = Units(k);
            // A zero unit count marks a kind without grades, so such kinds get null before the
            // grade is looked at.
            if (units == 0) return null;
            // Each grade is paid in a single material. Example: a Foundation (4 units) costs 100
            // Wood for Wood, 200 Stone for Stone, 60 metal fragments for Metal and 20 Steel for
            // Steel.
            switch (g)
            {
                case BuildGrade.Wood:
                    return new[] { new ItemCost(ItemId.Wood, 25 * units) };
                case BuildGrade.Stone:
                    return new[] { new ItemCost(ItemId.Stone, 50 * units) };
                case BuildGrade.Metal:
                    return new[] { new ItemCost(ItemId.MetalFragments, 15 * units) };
                case BuildGrade.Steel:
                    return new[] { new ItemCost(ItemId.Steel, 5 * units) };
                // For Straw the piece costs what building it costs, and RepairCost uses this as
                // the Straw repair base. This returns the CostTable array itself and is null for
                // graded kinds absent from CostTable.
                default:
                    return Cost(k);
            }
        }

        /// <summary>Цена ремонта материалом текущего грейда (для видов без грейдов —
        /// цена постройки, для турели — её ремонтная база): половина полной цены,
        /// умноженная на долю недостающего HP, не меньше 1 каждого ресурса.
        /// `hp` — текущее значение. Null — ремонтировать нечего.</summary>
        public static ItemCost[] RepairCost(StructureKind k, BuildGrade g, float hp)
        {
            // The price base depends on the kind: graded kinds use the upgrade price of their
            // current grade, the turret uses TurretRules.RepairBase, and every other kind uses its
            // build price.
            ItemCost[] full = IsGraded(k) ? UpgradeCost(k, g)
                : k == StructureKind.Turret ? TurretRules.RepairBase : Cost(k);
            float max = MaxHp(k, g);
            // Returns null when there is no price base or when hp is at or above max, since then
            // nothing is missing.
            if (full == null || hp >= max) return null;

            // Example: a Stone Wall has a base of 200 Stone and max HP 4 × 150 = 600. At hp 300
            // the missing fraction is 0.5, giving ceil(200 × 0.5 × 0.5) = 50 Stone. At hp 599 the
            // raw value is about 0.17, which rounds up to 1. Math.Max keeps every material at 1 or
            // more.
            float frac = (max - hp) / max;
            var res = new ItemCost[full.Length];
            for (int i = 0; i < full.Length; i++)
                res[i] = new ItemCost(
                    full[i].Item, Math.Max(1, (int)Math.Ceiling(full[i].Count * 0.5f * frac)));
            return res;
        }

        /// <summary>HP вида с грейдами: HpPerUnit × единицы.</summary>
        public static float MaxHp(StructureKind k, BuildGrade g)
        {
            // Non-graded kinds ignore g and use the flat table. Graded ones multiply units by the
            // grade's per-unit HP.
            if (!IsGraded(k)) return MaxHp(k);
            return Units(k) * HpPerUnit(g);
        }

        /// <summary>
        /// Reads the kind and grade from the Structure and defers to the graded overload.
        /// </summary>
        public static float MaxHp(Structure s) => MaxHp(s.Kind, s.Grade);

        public static float MaxHp(StructureKind k)
        {
            // Fixed HP for kinds without grades, independent of any grade. Barrel and FuelBarrel
            // share 120, and the listed world crates and stations share 1000.
            switch (k)
            {
                case StructureKind.Door: return 200f;
                case StructureKind.MetalDoor: return 600f;
                case StructureKind.ArmoredDoor: return 1200f;
                case StructureKind.GarageDoor: return 1500f;
                case StructureKind.DoubleDoor: return 300f;
                case StructureKind.DoubleMetalDoor: return 900f;
                case StructureKind.WindowBars: return 400f;
                case StructureKind.Embrasure: return 700f;
                case StructureKind.Shutters: return 150f;
                case StructureKind.Box: return 100f;
                case StructureKind.Bag: return 40f;
                case StructureKind.Cupboard: return 150f;
                case StructureKind.LootBag: return 50f;
                case StructureKind.Grave: return 50f;
                case StructureKind.ItemSack: return 30f;
                case StructureKind.Furnace: return 250f;
                case StructureKind.Campfire: return 60f;
                case StructureKind.Workbench1: return 150f;
                case StructureKind.Workbench2: return 250f;
                case StructureKind.Workbench3: return 350f;
                case StructureKind.LargeBox: return 200f;
                case StructureKind.Turret: return 500f;
                case StructureKind.Barrel:
                case StructureKind.FuelBarrel: return 120f;
                case StructureKind.Crate:
                case StructureKind.MilitaryCrate:
                case StructureKind.Recycler:
                case StructureKind.FoodCrate:
                case StructureKind.Smelter:
                case StructureKind.Strongbox:
                case StructureKind.BlueFuelCan: return 1000f;
                case StructureKind.SupplyCrate: return 1000f;
                // Any non-graded kind not listed, such as the Pallet and the other decor pieces,
                // gets 1 HP.
                default:
                {
                    // Виды с грейдами без указанного грейда — как солома.
                    return IsGraded(k) ? Units(k) * HpPerUnit(BuildGrade.Straw) : 1f;
                }
            }
        }

        public static string Name(StructureKind k)
        {
            // Wreck parts are named by Wrecks.PartName, and the three workbench tiers share one
            // name. Any unlisted kind gets an empty string.
            switch (k)
            {
                case StructureKind.Foundation: return "Фундамент";
                case StructureKind.Wall: return "Стена";
                case StructureKind.Door: return "Деревянная дверь";
                case StructureKind.MetalDoor: return "Железная дверь";
                case StructureKind.ArmoredDoor: return "Укреплённая железная дверь";
                case StructureKind.Box: return "Ящик";
                case StructureKind.Bag: return "Спальник";
                case StructureKind.Cupboard: return "Шкаф";
                case StructureKind.LootBag: return "Рюкзак";
                case StructureKind.Grave: return "Надгробие";
                case StructureKind.ItemSack: return "Мешочек";
                case StructureKind.Pallet: return "Поддон";
                case StructureKind.ScrapDrum: return "Железная бочка";
                case StructureKind.CrateStack: return "Пустые ящики";
                case StructureKind.TireStack: return "Покрышки";
                case StructureKind.ScrapSheets: return "Листы железа";
                case StructureKind.Furnace: return "Печь";
                case StructureKind.Campfire: return "Костёр";
                case StructureKind.Workbench1:
                case StructureKind.Workbench2:
                case StructureKind.Workbench3: return "Верстак";
                case StructureKind.LargeBox: return "Большой ящик";
                case StructureKind.Turret: return "Автотурель";
                case StructureKind.Barrel: return "Бочка";
                case StructureKind.FuelBarrel: return "Бочка с горючим";
                case StructureKind.Crate: return "Ящик с хламом";
                case StructureKind.MilitaryCrate: return "Военный ящик";
                case StructureKind.FoodCrate: return "Ящик с припасами";
                case StructureKind.SupplyCrate: return "Груз с самолёта";
                case StructureKind.Recycler: return "Переработчик";
                case StructureKind.Smelter: return "Большая плавильня";
                case StructureKind.Strongbox: return "Запертый ящик";
                case StructureKind.BlueFuelCan: return "Канистра синего топлива";
                case StructureKind.WreckCar:
                case StructureKind.WreckDoorL:
                case StructureKind.WreckDoorR:
                case StructureKind.WreckHood:
                case StructureKind.WreckTrunk:
                case StructureKind.WreckDoorRL:
                case StructureKind.WreckDoorRR:
                case StructureKind.WreckTrunkBox:
                case StructureKind.WreckCabinBox:
                case StructureKind.WreckStash: return Wrecks.PartName(k);
                case StructureKind.Floor: return "Перекрытие";
                case StructureKind.Roof: return "Крыша";
                case StructureKind.TriFoundation: return "Треугольный фундамент";
                case StructureKind.TriFloor: return "Треугольное перекрытие";
                case StructureKind.TriRoof: return "Треугольная крыша";
                case StructureKind.Stairs: return "Лестница";
                case StructureKind.StairsU: return "Лестница с разворотом";
                case StructureKind.StairsL: return "Лестница с поворотом";
                case StructureKind.StairsShort: return "Короткая лестница";
                case StructureKind.Doorway: return "Дверной проём";
                case StructureKind.WindowWall: return "Стена с окном";
                case StructureKind.LowWall: return "Низкая стена";
                case StructureKind.RoofPitch: return "Скатная крыша";
                case StructureKind.RoofHip: return "Угол скатной крыши";
                case StructureKind.GableWall: return "Фронтон";
                case StructureKind.GarageFrame: return "Проём для ворот";
                case StructureKind.GarageDoor: return "Гаражные ворота";
                case StructureKind.DoubleDoorway: return "Двойной дверной проём";
                case StructureKind.DoubleDoor: return "Двойная деревянная дверь";
                case StructureKind.DoubleMetalDoor: return "Двойная железная дверь";
                case StructureKind.WindowBars: return "Оконная решётка";
                case StructureKind.Embrasure: return "Бойница";
                case StructureKind.Shutters: return "Ставни";
                default: return "";
            }
        }

        /// <summary>Название грейда на карточке и в сообщениях.</summary>
        public static string GradeName(BuildGrade g)
        {
            // Straw and any grade not named below share the default name.
            switch (g)
            {
                case BuildGrade.Wood: return "Дерево";
                case BuildGrade.Stone: return "Камень";
                case BuildGrade.Metal: return "Металлолом";
                case BuildGrade.Steel: return "Сталь";
                default: return "Солома";
            }
        }
    }
}
