/*
 * Builds a fixed, numbered list of museum exhibits with positions given as offsets from a monument
 * origin, and derives the monument's geometry from that list. Make fills the list once, group by
 * group, and the list is then cached. Each exhibit's Number is its 1-based position, which
 * ByNumber and ByNodeId rely on. Build adds tables and guard posts to a MonumentLayout, and
 * SolidFoliage and AddFoliageSolids turn boulders, trunks and stumps into collision. FindSite
 * picks the origin by scanning a height field. Callers add a placement's X/Z to exhibit offsets,
 * as Build and SolidFoliage do.
 */
using System;
using System.Collections.Generic;

namespace GaldaLix.Shared;

public static class ShowcaseLayout
{
    /// <summary>
    /// Site bounds relative to the placement origin, 100 wide and 127 deep. Build uses them for the
    /// monument rectangle, FindSite for the overlap test and for terrain sampling.
    /// </summary>
    public const float X0 = -50f;
    public const float X1 = 50f;
    public const float Z0 = -46f;
    public const float Z1 = 81f;
    /// <summary>
    /// ByNodeId subtracts this base, so id 1900001 maps to exhibit number 1.
    /// </summary>
    public const int NodeIdBase = 1900000;
    /// <summary>
    /// Height of every table box's top above the placement Y.
    /// </summary>
    public const float TableTop = 0.8f;

    static List<Exhibit> _all;

    /// <summary>
    /// The list is built on first access and stored, so later reads return the same list and the
    /// same numbering.
    /// </summary>
    public static IReadOnlyList<Exhibit> Exhibits => _all ?? (_all = Make());

    /// <summary>
    /// Numbers are 1-based: ByNumber(1) returns Exhibits[0], and 0 or anything past Count returns
    /// null.
    /// </summary>
    public static Exhibit ByNumber(int n) => n < 1 || n > Exhibits.Count ? null : Exhibits[n - 1];

    /// <summary>
    /// The id must be strictly above the base and must map to a Node exhibit, otherwise null. For
    /// example, 1900003 is exhibit 3, a conifer from the first row.
    /// </summary>
    public static Exhibit ByNodeId(int id) =>
        id > NodeIdBase && ByNumber(id - NodeIdBase) is { Type: ExhibitType.Node } e ? e : null;

    private static List<Exhibit> Make()
    {
        var list = new List<Exhibit>();
        // Add reads the current value of this captured variable on each call, so assigning group
        // before a block tags every exhibit added after it.
        var group = "";

        // Number is taken from list.Count + 1 before the add, which keeps numbers contiguous and
        // aligned with ByNumber's index.
        void Add(ExhibitType t, string name, string desc, int a, int b, float x, float z, float labelY,
            float yaw = 180, bool birch = false, bool small = false)
        {
            list.Add(new Exhibit
            {
                Number = list.Count + 1, Name = name, Desc = desc, Group = group, Type = t, A = a, B = b,
                Birch = birch, X = x, Z = z, Yaw = yaw, LabelY = labelY, Small = small,
            });
        }

        // Centres count slots on x = 0. With count 13 and spacing 6.5, slot 0 gives (0 - 6) * 6.5
        // = -39 and slot 12 gives 39.
        float Row(int count, float spacing, int gx) => (gx - (count - 1) * 0.5f) * spacing;

        group = "Деревья и кусты";
        // One grid counter runs across conifers, birches and bushes. With 5 + 4 + 4 = 13 = per,
        // the row is filled exactly. A is 0 for trees and 3 for bushes, and B is the model
        // variant.
        int per = 13;
        int gridX = 0;
        for (int i = 0; i < Conifers; i++, gridX++)
            Add(ExhibitType.Node, $"Хвойное дерево {i + 1}", $"ресурс: дерево (ель/сосна), вариант модели {i + 1}",
                0, i, Row(per, 6.5f, gridX), -40, 4.5f);
        for (int i = 0; i < Birches; i++, gridX++)
            Add(ExhibitType.Node, $"Берёза {i + 1}", $"ресурс: дерево (берёза), вариант {i + 1}",
                0, i, Row(per, 6.5f, gridX), -40, 4.5f, 180, true);
        for (int i = 0; i < Bushes; i++, gridX++)
            Add(ExhibitType.Node, $"Куст с ягодами {i + 1}", $"ресурс: куст (ягоды, ткань), вариант {i + 1}",
                3, i, Row(per, 6.5f, gridX), -40, 2.6f);

        group = "Камни и руда";
        // Stones, metal and sulfur share one row: 4 + 3 + 3 = 10 slots = per, spaced 6 apart.
        per = 10;
        int gridS = 0;
        for (int i = 0; i < Stones; i++, gridS++)
            Add(ExhibitType.Node, $"Камень {i + 1}", $"ресурс: камень, вариант {i + 1}",
                1, i, Row(per, 6f, gridS), -31, 3.2f);
        for (int i = 0; i < MetalRocks; i++, gridS++)
            Add(ExhibitType.Node, $"Железная руда {i + 1}", $"ресурс: металлическая руда, вариант {i + 1}",
                2, i, Row(per, 6f, gridS), -31, 3.2f);
        for (int i = 0; i < SulfurRocks; i++, gridS++)
            Add(ExhibitType.Node, $"Серная руда {i + 1}", $"ресурс: сера, вариант {i + 1}",
                4, i, Row(per, 6f, gridS), -31, 3.2f);

        group = "Валуны (декорации)";
        // Boulders are centred on their own count: 15 slots at spacing 6 span -42 to 42.
        for (int i = 0; i < Boulders; i++)
            Add(ExhibitType.Foliage, $"Валун {i + 1}", $"декорация острова: валун, модель {i + 1}",
                (int)FoliageProp.Boulder, i, Row(Boulders, 6f, i), -23, 3.2f);

        group = "Растения и брёвна (декорации)";
        // Ferns 4, stump 1, trunks 2 and saplings 6 make 13 = per slots on one row.
        per = 13;
        int gridP = 0;
        for (int i = 0; i < Ferns; i++, gridP++)
            Add(ExhibitType.Foliage, $"Папоротник {i + 1}", $"декорация: папоротник/трава, модель {i + 1}",
                (int)FoliageProp.Fern, i, Row(per, 5f, gridP), -15, 2f);
        // The post-increment places the stump at the current slot and then advances the counter
        // for the trunks.
        Add(ExhibitType.Foliage, "Пень", "декорация: пень", (int)FoliageProp.Stump, 0, Row(per, 5f, gridP++), -15, 2f);
        for (int i = 0; i < DeadTrunks; i++, gridP++)
            Add(ExhibitType.Foliage, $"Бревно {i + 1}", $"декорация: упавший ствол, модель {i + 1}",
                (int)FoliageProp.DeadTrunk, i, Row(per, 5f, gridP), -15, 2f);
        for (int i = 0; i < Saplings; i++, gridP++)
            Add(ExhibitType.Foliage, $"Молодое деревце {i + 1}", $"декорация: саженец, модель {i + 1}",
                (int)FoliageProp.Sapling, i, Row(per, 5f, gridP), -15, 3f);

        group = "Лут и декор вокруг лута";
        var lootGroup = new (StructureKind, string)[]
        {
            (StructureKind.Barrel, "лут: бочка, разбивается"),
            (StructureKind.FuelBarrel, "лут: бочка с горючим"),
            (StructureKind.Crate, "лут: ящик с хламом"),
            (StructureKind.FoodCrate, "лут: ящик с едой"),
            (StructureKind.MilitaryCrate, "лут: военный ящик"),
            (StructureKind.Recycler, "переработчик (монументы)"),
            (StructureKind.ItemSack, "выброшенная вещь / лут из бочки"),
            (StructureKind.Pallet, "декор: поддон под лутом"),
            (StructureKind.ScrapDrum, "декор: железная бочка"),
            (StructureKind.CrateStack, "декор: стопка пустых ящиков"),
            (StructureKind.TireStack, "декор: покрышки"),
            (StructureKind.ScrapSheets, "декор: листы железа"),
        };
        // A stores the StructureKind as a byte. Twelve entries at spacing 5 span -27.5 to 27.5 on
        // the z = -7 row.
        for (int i = 0; i < lootGroup.Length; i++)
            Add(ExhibitType.Structure, StructureDefs.Name(lootGroup[i].Item1), lootGroup[i].Item2,
                (byte)lootGroup[i].Item1, 0, Row(lootGroup.Length, 5f, i), -7, 2.6f);

        group = "Размещаемое и транспорт";
        var placeable = new (StructureKind, string)[]
        {
            (StructureKind.Box, "хранилище"),
            (StructureKind.LargeBox, "большое хранилище"),
            (StructureKind.Smelter, "плавка руды"),
            (StructureKind.Workbench1, "крафт, изучение"),
            (StructureKind.Bag, "точка возрождения"),
            (StructureKind.Cupboard, "шкаф: права на постройку"),
        };
        // These are not centred: x runs -40, -35 … -15 at z = 1, leaving room for the vehicles and
        // the backpack further right.
        for (int i = 0; i < placeable.Length; i++)
            Add(ExhibitType.Structure, StructureDefs.Name(placeable[i].Item1), "размещаемое: " + placeable[i].Item2,
                (byte)placeable[i].Item1, 0, -40 + i * 5, 1f, 2.6f);
        Add(ExhibitType.Vehicle, "Багги", "транспорт: багги", 1, 0, 8f, 1f, 3.5f, 90);
        Add(ExhibitType.Vehicle, "Стрекоза", "транспорт: миникоптер", 2, 0, 22f, 1f, 4f, 90);
        Add(ExhibitType.Structure, "Рюкзак", "рюкзак с вещами погибшего", (byte)StructureKind.LootBag, 0, 34f, 1f, 2.4f);

        group = "Животные и люди";
        Add(ExhibitType.Animal, "Кабан", "реалистичная модель (Rip Vertices, Asset Store): idle, шаг, бег, атака, удар, смерть",
            0, 1, -40f, 9f, 2.6f, 90);
        Add(ExhibitType.Animal, "Олень (самец)", "реалистичная модель вапити (WildMesh 3D, CC BY): idle, еда, шаг, рысь, бег, смерть, лечь / встать",
            1, 1, -32f, 9f, 3.0f, 90);
        Add(ExhibitType.Animal, "Олень (самка)", "реалистичная модель (WildMesh 3D, CC BY): idle, еда, шаг, рысь, бег, смерть, лечь / встать",
            1, 0, -24f, 9f, 3.0f, 90);
        Add(ExhibitType.Animal, "Волк", "реалистичная модель (Rip Vertices, Asset Store): idle, шаг, бег, атака, удар, смерть, вой",
            2, 1, -16f, 9f, 2.6f, 90);
        Add(ExhibitType.Animal, "Медведь", "реалистичная модель (WildMesh 3D, CC BY): idle, еда, шаг, рысь, бег, атака, смерть, лечь / встать",
            3, 1, -6f, 9f, 3.4f, 90);
        Add(ExhibitType.Guard, "Охранник", "охранник монумента (манекен, не стреляет)",
            0, 0, 6f, 9f, 2.7f);
        // The three character arrays are parallel. The loop length comes from CharacterNames, so
        // the title and description arrays must be at least as long. Seven entries land at x = 13
        // to 37.
        for (int i = 0; i < CharacterNames.Length; i++)
            Add(ExhibitType.Character, CharacterTitles[i], CharacterDescs[i],
                i, 0, 13f + i * 4f, 9f, 2.7f);

        var grades = new[] { BuildGrade.Straw, BuildGrade.Wood, BuildGrade.Stone, BuildGrade.Metal };
        // Enum.GetValues returns values in ascending order. Keeping bytes up to Stairs drops every
        // later stairs variant, so StairsSample below is true only for Stairs here.
        var samples = Array.FindAll((BuildSample[])Enum.GetValues(typeof(BuildSample)), s => (byte)s <= (byte)BuildSample.Stairs);
        // Each grade gets its own group and a z row (16, 23, 30, 37), with samples in columns 7.5
        // apart from x = -41. Floors, roofs and stairs get a higher label.
        for (int g = 0; g < grades.Length; g++)
        {
            group = "Постройки: " + GradeLabel(grades[g]);
            for (int s = 0; s < samples.Length; s++)
            {
                var sample = samples[s];
                Add(ExhibitType.Building, SampleName(sample) + " (" + GradeLabel(grades[g]).ToLowerInvariant() + ")",
                    "образец постройки: " + SampleName(sample).ToLowerInvariant(),
                    (byte)sample, (byte)grades[g], -41f + s * 7.5f, 16f + g * 7f,
                    sample == BuildSample.Floor || sample == BuildSample.Roof || StairsSample(sample) ? 7.2f : 5f);
            }
        }

        group = "Предметы";
        int slot = 0;
        // Scans item ids from Wood to byte 101 and skips ids with no definition or whose
        // definition reports a different Id. Only placed items advance slot, so a table row has no
        // gaps.
        for (var id = ItemId.Wood; (byte)id <= 101; id++)
        {
            var d = Items.Get(id);
            if (d == null || d.Id != id) continue;
            // Slot 27 gives row 1 (z = 49) and column 1.
            int row = slot / ItemsPerRow, col = slot % ItemsPerRow;
            // Four rows of 26 cap the tables at 104 items; later ids are dropped.
            if (row >= TableZ.Length) break;
            Add(ExhibitType.Item, d.Name, "предмет: " + ItemKind(d), (byte)id, 0,
                Row(ItemsPerRow, ItemSpacing, col), TableZ[row], 1.55f, 180f, false, true);
            slot++;
        }

        group = "Оружие: самодельные и реалистичные модели";
        // Weapons without an anchor set are skipped, but Row uses the full DiyRow length, so a
        // skipped weapon leaves an empty spot on the table.
        for (int i = 0; i < DiyRow.Length; i++)
        {
            var id = DiyRow[i];
            var set = WeaponAnchors.Get(id);
            if (set == null) continue;
            var parts = new List<string>();
            // The description lists each part except the body, with the Part_ prefix removed.
            foreach (var part in set.Parts)
                if (part.Name != "Part_Body") parts.Add(part.Name.Replace("Part_", ""));
            string origin = set.IsReal
                ? "реалистичная модель, автор: " + set.Credit + " (CC BY 4.0)"
                : "самодельная модель";
            Add(ExhibitType.Item, Items.Get(id).Name, origin + (parts.Count > 0 ? ", детали: " + string.Join(", ", parts) : ""), (byte)id, 0,
                Row(DiyRow.Length, DiySpacing, i), DiyTableZ, 1.55f, 180f, false, true);
        }

        group = "Деревянная маска";
        // B here matches the look constants: 1 is MaskLook, 2 is MaskOpenHelmet and 3 is
        // MaskClosedHelmet. The figures are placed at x = 41, 44.5 and 48.
        Add(ExhibitType.Character, "Деревянная маска", "стартовая маска игрока: всегда на лице, не снимается и не выпадает",
            0, 1, 41f, 9f, 2.7f);
        Add(ExhibitType.Character, "Маска и открытый шлем", "костяной шлем не закрывает лицо: маска остаётся",
            0, 2, 44.5f, 9f, 2.7f);
        Add(ExhibitType.Character, "Шлем с забралом", "стальной шлем закрывает лицо: маска скрыта",
            0, 3, 48f, 9f, 2.7f);

        group = "Брошенные машины и пикап";
        {
            // col reserves one slot more than there are wreck models, and the pickup takes the
            // last one. With 5 models, the 6 slots span -17.5 to 17.5 and the pickup sits at 17.5.
            // Each label sits 1.2 above the model's shape height.
            var seen = new List<WreckModel>(WreckShapes.Models());
            int col = seen.Count + 1;
            for (int i = 0; i < seen.Count; i++)
            {
                var m = seen[i];
                var shape = WreckShapes.Get(m);
                // Wrecks with stash slots are described as searchable; the rest list their
                // openable parts.
                string what = Wrecks.StashCount((byte)m) > 0 ? "обыскать" : "двери, капот, багажник с ящиком";
                Add(ExhibitType.Wreck, WreckSets.Name(m),
                    $"развалина №{WreckSets.SourceNumber(m)}: {what}", (byte)m, 0,
                    Row(col, 7f, i), WreckRowZ, shape.Height + 1.2f);
            }
            Add(ExhibitType.Vehicle, "Ржавый пикап", "№220: чинится деталями, ездит на горючем, кузов на 12 мест",
                (int)VehicleKind.Truck, 0, Row(col, 7f, col - 1), WreckRowZ, 3.3f);
            // The return sits inside this block, so the wreck row is always the last group and
            // fixes the final exhibit count.
            return list;
        }
    }

    /// <summary>
    /// 26 items at 1.6 spacing span -20 to 20, which fits within the 20.7 half-width of the tables
    /// Build lays out.
    /// </summary>
    const int ItemsPerRow = 26;
    const float ItemSpacing = 1.6f;

    public const int Conifers = 5, Birches = 4, Bushes = 4;
    public const int Stones = 4, MetalRocks = 3, SulfurRocks = 3, Ferns = 4, Boulders = 15;
    public const int DeadTrunks = 2, Saplings = 6;
    /// <summary>
    /// Look codes that Character exhibits carry in B.
    /// </summary>
    public const int PlainLook = 0, MaskLook = 1, MaskOpenHelmet = 2, MaskClosedHelmet = 3;

    /// <summary>
    /// Z offsets of the item table rows. Build lays one table at each, so adding a row also adds a
    /// table and raises the item cap.
    /// </summary>
    static readonly float[] TableZ = { 44f, 49f, 54f, 59f };
    public static readonly string[] CharacterNames = { "Own1", "Own2", "Own3", "Own4", "Own5", "Own6", "Slim" };
    static readonly string[] CharacterTitles = { "Персонаж 1", "Персонаж 2", "Персонаж 3", "Персонаж 4", "Персонаж 5", "Персонаж 6", "Прежний персонаж" };
    static readonly string[] CharacterDescs =
    {
        "своя модель: худой, светлая кожа, ~30 лет, шорты хаки",
        "своя модель: жилистый, ~42 года, обветренный, щетина, оливковые шорты",
        "своя модель: темнокожий, ~28 лет, поджарый, серые шорты",
        "своя модель: азиатская внешность, ~27 лет, невысокий, тёмно-синие шорты",
        "своя модель: смуглый, ~35 лет, щетина, коричневые шорты",
        "своя модель: высокий и очень худой, ~38 лет, чёрные шорты",
        "прежняя модель игрока (Mixamo)",
    };

    static readonly ItemId[] DiyRow =
    {
        ItemId.Pistol, ItemId.HeavyPistol, ItemId.PipeGun, ItemId.PipeShotgun, ItemId.Smg,
        ItemId.DrumSmg, ItemId.AssaultRifle, ItemId.Rifle, ItemId.MachineGun, ItemId.RocketLauncher,
        ItemId.Crossbow, ItemId.Bow, ItemId.Spear, ItemId.IronSpear, ItemId.Machete, ItemId.Katana,
        ItemId.Sword, ItemId.Club, ItemId.Hatchet, ItemId.HeavyAxe, ItemId.Chainsaw, ItemId.Pickaxe,
        ItemId.StoneCrusher,
    };
    const float DiyTableZ = 63f;
    const float DiySpacing = 1.95f;

    /// <summary>
    /// Any use not listed, including new ones, falls through to the resource/component/ammo label.
    /// </summary>
    static string ItemKind(ItemDef d) => d.Use switch
    {
        ItemUse.Melee => "оружие ближнего боя / инструмент",
        ItemUse.Ranged => "оружие дальнего боя",
        ItemUse.Food => "еда",
        ItemUse.Heal => "лечение",
        ItemUse.Explosive => "взрывчатка",
        ItemUse.Armor => "одежда / броня",
        ItemUse.Hammer => "инструмент строителя",
        ItemUse.Drink => "питьё",
        _ => "ресурс / компонент / патроны",
    };

    const float WreckRowZ = 74f;
    public const float BoulderScale = 0.8f, BoulderSink = 0.08f;
    public const float TrunkScale = 1.1f, TrunkSink = 0.12f;
    public const float StumpScale = 0.65f;

    /// <summary>
    /// True for Stairs and every enum value after it.
    /// </summary>
    public static bool StairsSample(BuildSample s) => (byte)s >= (byte)BuildSample.Stairs;

    /// <summary>
    /// Grade byte 0 gets its own label; every other grade is named by StructureDefs.
    /// </summary>
    public static string GradeLabel(BuildGrade g) => (byte)g == 0 ? "Солома" : StructureDefs.GradeName(g);

    public static string SampleName(BuildSample s) => s switch
    {
        BuildSample.Foundation => "Фундамент",
        BuildSample.Wall => "Стена",
        BuildSample.Doorway => "Дверной проём",
        BuildSample.Door => "Дверь",
        BuildSample.WindowWall => "Стена с окном",
        BuildSample.LowWall => "Низкая стена",
        BuildSample.Floor => "Перекрытие",
        BuildSample.Roof => "Крыша",
        BuildSample.Stairs => "Лестница",
        BuildSample.StairsU => "Лестница с разворотом",
        BuildSample.StairsL => "Лестница с поворотом",
        _ => "Короткая лестница",
    };

    /// <summary>
    /// Only Foliage exhibits are considered, at world X/Z with Y taken from the ground height.
    /// Ferns and saplings reach the default branch and are skipped, so only boulders, trunks and
    /// stumps produce props.
    /// </summary>
    public static List<SceneryProp> SolidFoliage(in MonumentPlacement p, CollisionWorld w)
    {
        var list = new List<SceneryProp>();
        foreach (var e in Exhibits)
        {
            if (e.Type != ExhibitType.Foliage) continue;
            float x = p.X + e.X, z = p.Z + e.Z;
            float gy = w.GroundHeight(x, z, p.Y - 0.05f + 1.5f);
            var s = new SceneryProp { X = x, Y = gy, Z = z, Yaw = e.Yaw, Scale = 1f };
            switch ((FoliageProp)e.A)
            {
                case FoliageProp.Boulder:
                    s.Kind = SceneryKind.Boulder;
                    // Clamps the variant to the last available model. If B exceeds the model
                    // count, the last model repeats rather than indexing out of range.
                    s.Model = (byte)Math.Min(e.B, Scenery.Boulders.Length - 1);
                    s.Scale = BoulderScale;
                    s.Y -= BoulderSink;
                    break;
                case FoliageProp.DeadTrunk:
                    s.Kind = SceneryKind.DeadTrunk;
                    s.Model = (byte)Math.Min(e.B, Scenery.DeadTrunks.Length - 1);
                    s.Scale = TrunkScale;
                    s.Y -= TrunkSink;
                    break;
                case FoliageProp.Stump:
                    s.Kind = SceneryKind.Stump;
                    s.Scale = StumpScale;
                    break;
                default: continue;
            }
            list.Add(s);
        }
        return list;
    }

    /// <summary>
    /// Each call adds every solid again, so calling this twice for one placement registers
    /// duplicates in w.
    /// </summary>
    public static void AddFoliageSolids(in MonumentPlacement p, CollisionWorld w)
    {
        foreach (var s in SolidFoliage(p, w))
            foreach (var solid in Scenery.Solids(s)) w.Add(solid);
    }

    /// <summary>
    /// Offsets the constant bounds by the placement. The approach point sits on the centre line, 2
    /// units inside the near Z edge.
    /// </summary>
    public static MonumentLayout Build(in MonumentPlacement p)
    {
        var m = new MonumentLayout
        {
            Place = p, Name = "Музей",
            X0 = p.X + X0, X1 = p.X + X1, Z0 = p.Z + Z0, Z1 = p.Z + Z1,
        };
        m.ApproachX = p.X;
        m.ApproachZ = p.Z + Z0 + 2f;

        // One wooden platform per item row, 41.4 wide and 0.9 deep, from the placement Y up to
        // TableTop.
        foreach (var z in TableZ)
        {
            const float half = 20.7f;
            m.Boxes.Add(new MonBox { X0 = p.X - half, X1 = p.X + half, Y0 = p.Y, Y1 = p.Y + TableTop,
                Z0 = p.Z + z - 0.45f, Z1 = p.Z + z + 0.45f, Mat = MonMat.Wood, Platform = true });
        }

        // Sized from the weapon row: (23 - 1) * 0.5 * 1.95 + 1.2 = 22.65 half-width, covering the
        // outermost weapon with a margin.
        float diyHalf = (DiyRow.Length - 1) * 0.5f * DiySpacing + 1.2f;
        m.Boxes.Add(new MonBox { X0 = p.X - diyHalf, X1 = p.X + diyHalf, Y0 = p.Y, Y1 = p.Y + TableTop,
            Z0 = p.Z + DiyTableZ - 0.5f, Z1 = p.Z + DiyTableZ + 0.5f, Mat = MonMat.Wood, Platform = true });

        // Each Guard exhibit gets a nav node and a sentry post whose one-step route is that node.
        // Count - 1 is read right after the add, so it is that node's index.
        foreach (var e in Exhibits)
        {
            if (e.Type != ExhibitType.Guard) continue;
            m.Nodes.Add(new NavNode { Name = "display", X = p.X + e.X, Y = p.Y, Z = p.Z + e.Z });
            m.Posts.Add(new GuardPost { Route = new[] { m.Nodes.Count - 1 }, Sentry = true });
        }

        return m;
    }


    /// <summary>
    /// Tests a 10-unit grid over ±240. A candidate is rejected if its footprint, widened by 30,
    /// overlaps an avoided layout, or if any sample under the footprint is below 2. Score is height
    /// spread + 0.03 × distance from the origin, and the lowest score wins. For example, spread 3
    /// at distance 100 scores 6. If nothing qualifies, the result is (0, 4, 0).
    /// </summary>
    public static MonumentPlacement FindSite(HeightField f, IReadOnlyList<MonumentLayout> avoid)
    {
        const float range = 240.00002f;
        float best = float.MaxValue, cx = 0f, cz = 0f, cy = 4f;
        const int step = 10;
        for (float x = -range; x <= range; x += step)
        for (float z = -range; z <= range; z += step)
        {
            bool ok = true;
            if (avoid != null)
                foreach (var o in avoid)
                    if (x + X1 + 30f > o.X0 && x + X0 - 30f < o.X1 && z + Z1 + 30f > o.Z0 && z + Z0 - 30f < o.Z1)
                    {
                        ok = false;
                        break;
                    }
            if (!ok) continue;

            float lo = float.MaxValue, hi = float.MinValue, sum = 0f;
            int n = 0;
            bool water = false;
            // The break below only leaves the inner loop; the !water test stops the outer one.
            for (float dx = X0; dx <= X1 && !water; dx += step)
            for (float dz = Z0; dz <= Z1; dz += step)
            {
                float q = f.Sample(x + dx, z + dz);
                if (q < 2f)
                {
                    water = true;
                    break; // кромка в воде: рельеф плоским не сделать
                }
                lo = Math.Min(lo, q);
                hi = Math.Max(hi, q);
                sum += q;
                n++;
            }
            if (water || n == 0) continue;

            float score = (hi - lo) + (float)Math.Sqrt(x * x + z * z) * 0.03f;
            if (score >= best) continue;
            best = score;
            cx = x;
            cz = z;
            cy = sum / n;
        }

        // Y is the mean sample height rounded to one decimal, so 5.37 becomes 5.4.
        return new MonumentPlacement { Kind = MonumentKind.Showcase, X = cx, Y = (float)Math.Round(cy * 10f) / 10f, Z = cz };
    }
}
