/*
 * Builds a fixed table of item definitions, one per ItemId, in the static constructor and answers
 * every later lookup from it through Get, which falls back to the None entry for ids with no
 * definition. Guns are registered through AddGun, which copies their firing interval from the
 * Weapons table, so that table must already answer for each gun id when the constructor runs.
 * FitsWear and Protection apply the wear-slot rules to an Inventory of clothing, with combined
 * protection capped at 0.8. StatsText turns one definition into a single comma-joined Russian
 * summary line, drawing extra figures from Weapons, Ranged, Gathering, WearRules and Recycling.
 */
using System;
using System.Collections.Generic;

namespace GaldaLix.Shared
{
    /// <summary>
    /// Static item database.
    /// </summary>
    public static partial class Items
    {
        /// <summary>Сколько слотов у одежды.</summary>
        public const int WearSlots = 5;

        // Index = (byte)ItemId, so Get() is a plain array read.
        private static readonly ItemDef[] Defs = new ItemDef[102];

        /// <summary>
        /// Runs once, on the first use of Items, and fills Defs by plain overwrites. An exception
        /// thrown here surfaces as a TypeInitializationException and leaves the whole class
        /// unusable. Two causes are an id at or above Defs.Length and a gun with no Weapons entry.
        /// Registering an id twice keeps the later definition.
        /// </summary>
        static Items()
        {
            // Must stay in slot 0: Get returns Defs[0] for any id it cannot resolve, and IsValid
            // treats byte value 0 as no item.
            Add(new ItemDef { Id = ItemId.None, Name = "" });

            // --- materials ---
            Add(new ItemDef { Id = ItemId.Wood, Name = "Дерево", Stack = 1000, Desc = "Строительство, крафт и топливо для печи." });
            // Stack is the most units one inventory slot holds. Entries that leave it out keep
            // ItemDef's default, and StatsText mentions the limit only when it is above 1.
            Add(new ItemDef { Id = ItemId.Stone, Name = "Камень", Stack = 1000, Desc = "Добывается из камней. Простые инструменты и постройки." });
            Add(new ItemDef { Id = ItemId.MetalOre, Name = "Руда", Stack = 500, Desc = "Переплавьте в печи: каждая руда даёт кусок металлолома." });
            Add(new ItemDef { Id = ItemId.Cloth, Name = "Волокно", Stack = 200, Desc = "Собирается с кустов. Бинты, одежда, луки." });
            Add(new ItemDef { Id = ItemId.MetalFragments, Name = "Металлолом", Stack = 1000, Desc = "Ржавые куски, выплавленные из руды в печи. Основа крафта и ржавых стен; в печи с углём становится сталью." });
            Add(new ItemDef { Id = ItemId.SulfurOre, Name = "Серная руда", Stack = 500, Desc = "Жёлтые жилы в горах. Переплавьте в печи в серу." });
            Add(new ItemDef { Id = ItemId.Sulfur, Name = "Сера", Stack = 500, Desc = "С углём даёт порох." });
            Add(new ItemDef { Id = ItemId.Charcoal, Name = "Уголь", Stack = 1000, Desc = "Остаётся от сгоревшего в печи дерева. Нужен для пороха и стали." });
            Add(new ItemDef { Id = ItemId.Steel, Name = "Сталь", Stack = 500, Desc = "Слиток, выплавленный в печи из 4 металлолома и угля. Идёт на самые прочные стальные стены." });

            // --- survival ---
            Add(new ItemDef { Id = ItemId.Resin, Name = "Смола", Stack = 500, Desc = "Выступает на стволах при рубке. Горючее и аптечки." });
            Add(new ItemDef { Id = ItemId.LowGradeFuel, Name = "Горючее", Stack = 200, Desc = "Смесь смолы и волокна. Нужна для печи, оружия и подрывных зарядов." });
            Add(new ItemDef { Id = ItemId.Gunpowder, Name = "Порох", Stack = 500, Desc = "Уголь и сера. Патроны и взрывчатка." });
            Add(new ItemDef { Id = ItemId.Scrap, Name = "Обломки", Stack = 1000, Desc = "Латунные шестерёнки, винтики и обрезки. Из бочек и ящиков, из переработчика, из рудных и серных жил, а ещё если разобрать компоненты и снаряжение. Тратятся у верстака: на дерево технологий и на изучение предметов." });
            // For food, Restore is the hunger gain StatsText reports. Berries, Tuber and
            // BakedTuber also quench thirst, but their Water values are assigned at the end of the
            // constructor rather than here.
            Add(new ItemDef { Id = ItemId.Berries, Name = "Ягоды", Stack = 20, Use = ItemUse.Food, Restore = 20f, Cooldown = 0.5f, Desc = "Немного утоляют голод." });
            Add(new ItemDef { Id = ItemId.Tuber, Name = "Клубень", Stack = 20, Use = ItemUse.Food, Restore = 8f, Cooldown = 0.5f, Desc = "Сырой корнеплод из-под куста. Лучше запечь в печи." });
            Add(new ItemDef { Id = ItemId.BakedTuber, Name = "Печёный клубень", Stack = 20, Use = ItemUse.Food, Restore = 35f, Cooldown = 0.5f, Desc = "Сытная еда из печи." });
            // For Heal items, Restore is the health amount StatsText reports; it is the same field
            // that food uses for hunger.
            Add(new ItemDef { Id = ItemId.Bandage, Name = "Бинт", Stack = 5, Use = ItemUse.Heal, Restore = 25f, Cooldown = 1.5f, Desc = "Быстро лечит небольшие раны." });
            Add(new ItemDef { Id = ItemId.MedKit, Name = "Аптечка", Stack = 3, Use = ItemUse.Heal, Restore = 60f, Cooldown = 3f, Desc = "Сильное лечение, но медленное." });

            // --- tools and weapons ---
            Add(new ItemDef
            {
                Id = ItemId.Rock, Name = "Булыжник", Use = ItemUse.Melee, PlayerDamage = 10, StructureDamage = 2, Cooldown = 0.85f, Range = 2.2f,
                GatherWood = 16, GatherOre = 12, Desc = "С него начинает каждый выживший."
            });
            // GatherWood and GatherOre are the wood and stone figures StatsText prints. Each line
            // appears only when Gathering.Bite reports a positive value for that node kind.
            Add(new ItemDef
            {
                Id = ItemId.Hatchet, Name = "Топор", Use = ItemUse.Melee, PlayerDamage = 26, StructureDamage = 12, Cooldown = 0.7f, Range = 2.3f,
                GatherWood = 75, GatherOre = 15, Desc = "Стальной топор: валит дерево за шесть ударов, по метке — быстрее."
            });
            Add(new ItemDef
            {
                Id = ItemId.Pickaxe, Name = "Кирка", Use = ItemUse.Melee, PlayerDamage = 24, StructureDamage = 10, Cooldown = 0.8f, Range = 2.3f,
                GatherWood = 15, GatherOre = 70, Desc = "Стальная кирка: камень и руда за шесть ударов, по блеску — быстрее."
            });
            // Старые топор и кирка.
            Add(new ItemDef
            {
                Id = ItemId.MetalHatchet, Name = "Топор", Use = ItemUse.Melee, PlayerDamage = 26, StructureDamage = 12, Cooldown = 0.65f,
                GatherWood = 75, GatherOre = 15, Desc = "Старый стальной топор."
            });
            // MetalHatchet and MetalPickaxe reuse the display names of Hatchet and Pickaxe, so the
            // pairs can't be told apart by name. They also set no Range, so they keep whatever
            // ItemDef defaults to.
            Add(new ItemDef
            {
                Id = ItemId.MetalPickaxe, Name = "Кирка", Use = ItemUse.Melee, PlayerDamage = 24, StructureDamage = 10, Cooldown = 0.75f,
                GatherWood = 15, GatherOre = 70, Desc = "Старая стальная кирка."
            });
            // Use is Hammer, which StatsText has no case for, so its stats line carries no damage
            // or cooldown figures.
            Add(new ItemDef
            {
                Id = ItemId.Hammer, Name = "Киянка", Use = ItemUse.Hammer, Cooldown = 0.5f, Range = 4f,
                Desc = "Деревянная киянка с железными обручами. Есть у каждого: в режиме строительства сама в руках — ставит, чинит, улучшает, поворачивает и сносит постройки."
            });
            Add(new ItemDef
            {
                Id = ItemId.HeavyAxe, Name = "Тяжёлый топор", Use = ItemUse.Melee, PlayerDamage = 36, StructureDamage = 17, Cooldown = 1.1f, Range = 2.4f,
                GatherWood = 105, GatherOre = 21,
                Desc = "Голова из тормозного диска на длинной рукояти: рубит сильнее обычного топора, но замах заметно дольше."
            });
            // Cooldown 0.18 is the shortest melee interval in the table. StatsText prints it as
            // the time between hits unless a Weapons entry exists for this id.
            Add(new ItemDef
            {
                Id = ItemId.Chainsaw, Name = "Бензопила", Use = ItemUse.Melee, PlayerDamage = 9, StructureDamage = 2, Cooldown = 0.18f, Range = 2.2f,
                GatherWood = 39, GatherOre = 3,
                Desc = "Держите атаку — цепь режет без остановки: валит дерево вдвое быстрее топора. Жжёт горючее из инвентаря; без него не заводится. По камню только искрит."
            });
            Add(new ItemDef
            {
                Id = ItemId.StoneCrusher, Name = "Камнекрушитель", Use = ItemUse.Melee, PlayerDamage = 34, StructureDamage = 15, Cooldown = 1.2f, Range = 2.4f,
                GatherWood = 15, GatherOre = 112,
                Desc = "Тяжёлый молот с клювом: камень и руду дробит намного быстрее кирки, но бьёт медленно."
            });
            Add(new ItemDef
            {
                Id = ItemId.StoneHatchet, Name = "Каменный топорик", Use = ItemUse.Melee, PlayerDamage = 14, StructureDamage = 5, Cooldown = 0.85f, Range = 2.2f,
                GatherWood = 38, GatherOre = 10, Desc = "Обтёсанный камень, примотанный к палке. Им начинает каждый выживший: рубит медленнее стального топора."
            });
            // Spear and IronSpear trade low StructureDamage for the longest melee Range values in
            // the table, 3.5 and 3.8.
            Add(new ItemDef
            {
                Id = ItemId.Spear, Name = "Деревянное копьё", Use = ItemUse.Melee, PlayerDamage = 30, StructureDamage = 3, Cooldown = 0.95f, Range = 3.5f,
                GatherWood = 4, Desc = "Заострённый и обожжённый на огне шест. Колет издалека."
            });
            Add(new ItemDef
            {
                Id = ItemId.IronSpear, Name = "Железное копьё", Use = ItemUse.Melee, PlayerDamage = 42, StructureDamage = 5, Cooldown = 1.0f, Range = 3.8f,
                GatherWood = 5, Desc = "Кованый наконечник на длинном древке: самый дальний укол."
            });
            Add(new ItemDef
            {
                Id = ItemId.Club, Name = "Дубина", Use = ItemUse.Melee, PlayerDamage = 24, StructureDamage = 6, Cooldown = 1.05f, Range = 2.3f,
                GatherWood = 12, GatherOre = 10, Desc = "Тяжёлая и простая: бьёт сверху, с размаха."
            });
            Add(new ItemDef
            {
                Id = ItemId.Machete, Name = "Мачете", Use = ItemUse.Melee, PlayerDamage = 34, StructureDamage = 4, Cooldown = 0.55f, Range = 2.3f,
                GatherWood = 30, Desc = "Широкий стальной клинок: быстрые горизонтальные взмахи, неплохо рубит и ветки."
            });
            Add(new ItemDef
            {
                Id = ItemId.Katana, Name = "Катана", Use = ItemUse.Melee, PlayerDamage = 44, StructureDamage = 4, Cooldown = 0.8f, Range = 2.9f,
                GatherWood = 12, Desc = "Длинный изогнутый клинок: косой рубящий удар дальше и сильнее мачете."
            });
            Add(new ItemDef
            {
                Id = ItemId.Sword, Name = "Меч", Use = ItemUse.Melee, PlayerDamage = 52, StructureDamage = 5, Cooldown = 1.0f, Range = 2.7f,
                GatherWood = 16, GatherOre = 4, Desc = "Прямой клинок из листовой стали: долгий замах и тяжёлый косой удар."
            });

            // --- bows and guns ---
            Add(new ItemDef
            {
                Id = ItemId.Bow, Name = "Лук", Use = ItemUse.Ranged, PlayerDamage = 40, StructureDamage = 1, Cooldown = 0.3f, Range = 60f,
                Ammo = ItemId.Arrow,
                Desc = "Тихое оружие из дерева и волокна. Держите выстрел, чтобы натянуть тетиву, отпустите — стрела полетит: чем сильнее натяжение, тем дальше и больнее."
            });
            // From here each gun goes through AddGun, which overwrites Use and Cooldown, so these
            // initializers leave both out. The bow above is the exception: it is registered with
            // Add and its own 0.3 cooldown.
            AddGun(new ItemDef
            {
                Id = ItemId.Crossbow, Name = "Арбалет", PlayerDamage = 55, StructureDamage = 2, Range = 120, Ammo = ItemId.Arrow,
                Desc = "Медленный, но мощный выстрел. R — взвести тетиву и положить стрелу, ПКМ — прицел."
            });
            AddGun(new ItemDef
            {
                Id = ItemId.Pistol, Name = "Пистолет 9мм", PlayerDamage = 25, StructureDamage = 2, Range = 150, Ammo = ItemId.Ammo,
                Desc = "Полимерный пистолет. Магазин на 17 патронов."
            });
            AddGun(new ItemDef
            {
                Id = ItemId.Smg, Name = "Пистолет-пулемёт 9мм", PlayerDamage = 21, StructureDamage = 2, Range = 150, Ammo = ItemId.Ammo,
                Desc = "Компактный автомат под пистолетный патрон: мягкая отдача, магазин на 30."
            });
            AddGun(new ItemDef
            {
                Id = ItemId.DrumSmg, Name = "Барабанник", PlayerDamage = 24, StructureDamage = 2, Range = 160, Ammo = ItemId.Ammo,
                Desc = "Тяжёлый пистолет-пулемёт с барабаном на 50 патронов: стреляет реже и бьёт сильнее, но заметно подбрасывает."
            });
            AddGun(new ItemDef
            {
                Id = ItemId.HeavyPistol, Name = "Тяжёлый пистолет .50", PlayerDamage = 55, StructureDamage = 4, Range = 180, Ammo = ItemId.Ammo50,
                Desc = "Огромный газовый пистолет. 7 патронов, сильная отдача."
            });
            AddGun(new ItemDef
            {
                Id = ItemId.AssaultRifle, Name = "Автомат 7.62", PlayerDamage = 35, StructureDamage = 3, Range = 400, Ammo = ItemId.RifleAmmo,
                Desc = "Автомат под промежуточный патрон 7.62. Магазин на 30."
            });
            AddGun(new ItemDef
            {
                Id = ItemId.MachineGun, Name = "Пулемёт 7.62", PlayerDamage = 35, StructureDamage = 4, Range = 500, Ammo = ItemId.RifleAmmo,
                Desc = "Ленточный пулемёт с коробом на 100 патронов: лента видна и укорачивается с каждым выстрелом. Долгая перезарядка."
            });
            AddGun(new ItemDef
            {
                Id = ItemId.Rifle, Name = "Карабин", PlayerDamage = 60, StructureDamage = 3, Range = 500, Ammo = ItemId.RifleAmmo,
                Desc = "Магазинный карабин со скользящим затвором. Точный и смертоносный."
            });
            AddGun(new ItemDef
            {
                Id = ItemId.PipeGun, Name = "Самопал", PlayerDamage = 80, StructureDamage = 1, Range = 60, Ammo = ItemId.Shell,
                Desc = "Труба на деревянном ложе. Один выстрел картечью, в упор смертелен."
            });
            AddGun(new ItemDef
            {
                Id = ItemId.PipeShotgun, Name = "Обрез-самопал", PlayerDamage = 72, StructureDamage = 1, Range = 40, Ammo = ItemId.Shell,
                Desc = "Короткая широкая труба на пистолетной рукояти: стреляют с одной руки. Один заряд картечи — разлёт шире и бьёт ближе, чем самопал."
            });
            AddGun(new ItemDef
            {
                Id = ItemId.RocketLauncher, Name = "Ракетная труба", PlayerDamage = 60, StructureDamage = 0, Range = 350, Ammo = ItemId.Rocket,
                Desc = "Ржавая труба с деревянным кожухом. Ракета вставляется в дуло. Ломает стены: дерево с одного попадания, камень с трёх, металл с шести."
            });
            AddGun(new ItemDef
            {
                Id = ItemId.FlareGun, Name = "Сигнальный пистолет", PlayerDamage = 20, StructureDamage = 0, Range = 120, Ammo = ItemId.Flare,
                Desc = "Толстоствольная ракетница с переламывающимся стволом. Ракета, пущенная вверх в открытое небо, вызывает самолёт: он сбросит ящик с припасами неподалёку."
            });
            // The guns' Ammo fields point at these ammo entries. StatsText prints the ammo's Name
            // in lower case as one of the weapon details.
            Add(new ItemDef { Id = ItemId.Flare, Name = "Сигнальная ракета", Stack = 5, Desc = "Патрон для сигнального пистолета: горит ярко-красным около десяти секунд. Выстрел вверх вызывает самолёт с грузом." });
            Add(new ItemDef { Id = ItemId.Arrow, Name = "Стрела", Stack = 64, Desc = "Для лука и арбалета. Промахнувшись, стрела втыкается в землю, дерево или стену — её можно подобрать (E)." });
            // HoloSight and Scope set neither Use nor Stack, so StatsText gives them only what
            // ItemDef's defaults produce.
            Add(new ItemDef { Id = ItemId.HoloSight, Name = "Коллиматор", Desc = "Самодельный коллиматорный прицел: красная точка вместо мушки. Ставится на пистолет-пулемёт, автомат, пулемёт, карабин и арбалет — выберите оружие в инвентаре." });
            Add(new ItemDef { Id = ItemId.Scope, Name = "Оптический прицел", Desc = "Четырёхкратная оптика для автомата, карабина и арбалета. Очень редкая находка." });
            Add(new ItemDef { Id = ItemId.Ammo, Name = "Патроны 9мм", Stack = 128, Desc = "Для пистолета 9мм, пистолета-пулемёта и барабанника." });
            Add(new ItemDef { Id = ItemId.RifleAmmo, Name = "Патроны 7.62", Stack = 128, Desc = "Для автомата, пулемёта и карабина." });
            Add(new ItemDef { Id = ItemId.Ammo50, Name = "Патроны .50", Stack = 64, Desc = "Для тяжёлого пистолета." });
            Add(new ItemDef { Id = ItemId.Shell, Name = "Самодельный патрон", Stack = 32, Desc = "Обрезок трубки с порохом и рубленым гвоздём, заткнутый пыжом и обмотанный проволокой. Для самопала и обреза." });
            Add(new ItemDef { Id = ItemId.Rocket, Name = "Ракета", Stack = 6, Desc = "Ракета с фугасной боевой частью для ракетной трубы." });

            // --- raid explosives ---
            Add(new ItemDef
            {
                Id = ItemId.Satchel, Name = "Заряд", Stack = 5, Use = ItemUse.Explosive, StructureDamage = 160, Cooldown = 1.5f, Range = 3f,
                Desc = "Самодельная сумка с порохом, бикфордовым шнуром и пищалкой. Прилипает к стене, двери или полу и взрывается через 6–9 секунд."
            });
            // Explosives report only StructureDamage in StatsText; C4's 480 is three times the
            // satchel's 160.
            Add(new ItemDef
            {
                Id = ItemId.BlastCharge, Name = "Заряд C4", Stack = 5, Use = ItemUse.Explosive, StructureDamage = 480, Cooldown = 2f, Range = 3f,
                Desc = "Пластит с детонатором и таймером. Прилипает там, куда брошен или поставлен, пищит всё чаще и через 10 секунд взрывается."
            });

            // --- armor ---
            Add(new ItemDef
            {
                Id = ItemId.WoodHelmet, Name = "Деревянный шлем", Use = ItemUse.Armor, Slot = ArmorSlot.Head,
                Protection = 0.1f, Desc = "Лёгкая защита головы."
            });
            // Protection values are fractions summed across worn pieces by Protection(Inventory)
            // and shown in StatsText as a rounded percent. Slot decides which wear slot FitsWear
            // accepts the piece in.
            Add(new ItemDef
            {
                Id = ItemId.WoodChest, Name = "Деревянный нагрудник", Use = ItemUse.Armor, Slot = ArmorSlot.Body,
                Protection = 0.2f, Desc = "Дощатая броня на ремнях."
            });
            Add(new ItemDef
            {
                Id = ItemId.FiberPants, Name = "Штаны из волокна", Use = ItemUse.Armor, Slot = ArmorSlot.Legs,
                Protection = 0.08f, Desc = "Плотное плетение."
            });
            // In this class CoversFace only adds the face note in StatsText.
            Add(new ItemDef
            {
                Id = ItemId.MetalHelmet, Name = "Стальной шлем", Use = ItemUse.Armor, Slot = ArmorSlot.Head,
                Protection = 0.2f, CoversFace = true, Desc = "Кованая защита головы с забралом."
            });
            Add(new ItemDef
            {
                Id = ItemId.MetalChest, Name = "Стальной нагрудник", Use = ItemUse.Armor, Slot = ArmorSlot.Body,
                Protection = 0.35f, Desc = "Тяжёлые пластины поверх ткани."
            });
            // --- trophies (лут с животных: еда, сырьё, броня) ---
            Add(new ItemDef { Id = ItemId.RawMeat, Name = "Сырое мясо", Stack = 20, Use = ItemUse.Food, Restore = 5f, Cooldown = 0.5f, Desc = "Срезано с туши. Сырым почти не насыщает: пожарьте в печи." });
            // Cooking raises Restore from 5 for raw meat to 40, the same pattern as Tuber at 8 and
            // BakedTuber at 35.
            Add(new ItemDef { Id = ItemId.CookedMeat, Name = "Жареное мясо", Stack = 20, Use = ItemUse.Food, Restore = 40f, Cooldown = 0.5f, Desc = "Сытная еда из печи." });
            Add(new ItemDef { Id = ItemId.AnimalFat, Name = "Жир", Stack = 200, Desc = "Топится в горючее вместе с волокном." });
            Add(new ItemDef { Id = ItemId.Bone, Name = "Кости", Stack = 500, Desc = "Костяные ножи, дубины и броня." });
            Add(new ItemDef { Id = ItemId.Hide, Name = "Шкура", Stack = 100, Desc = "Кожаная одежда и ремни для костяной брони." });

            // BoneKnife has the shortest Range in the table, 1.9, and a 0.4 cooldown. Its
            // GatherWood of 2 is positive, but whether StatsText lists it still depends on
            // Gathering.Bite.
            Add(new ItemDef { Id = ItemId.BoneKnife, Name = "Костяной нож", Use = ItemUse.Melee, PlayerDamage = 16, StructureDamage = 1, Cooldown = 0.4f, Range = 1.9f, GatherWood = 2, Desc = "Короткий быстрый укол. Лучше всего разделывает туши: больше мяса и шкур." });
            Add(new ItemDef { Id = ItemId.BoneClub, Name = "Костяная дубина", Use = ItemUse.Melee, PlayerDamage = 28, StructureDamage = 4, Cooldown = 1.0f, Range = 2.3f, GatherWood = 6, GatherOre = 8, Desc = "Дубина, утыканная осколками костей: удар сверху." });
            Add(new ItemDef
            {
                Id = ItemId.BoneHelmet, Name = "Костяной шлем", Use = ItemUse.Armor, Slot = ArmorSlot.Head,
                Protection = 0.15f, Desc = "Череп зверя на кожаной подкладке."
            });
            Add(new ItemDef
            {
                Id = ItemId.BoneChest, Name = "Костяной нагрудник", Use = ItemUse.Armor, Slot = ArmorSlot.Body,
                Protection = 0.27f, Desc = "Пластины из костей, нашитые на шкуру."
            });
            Add(new ItemDef
            {
                Id = ItemId.HideVest, Name = "Кожаная куртка", Use = ItemUse.Armor, Slot = ArmorSlot.Body,
                Protection = 0.15f, Desc = "Лёгкая куртка из шкур."
            });
            Add(new ItemDef
            {
                Id = ItemId.HidePants, Name = "Кожаные штаны", Use = ItemUse.Armor, Slot = ArmorSlot.Legs,
                Protection = 0.12f, Desc = "Крепче штанов из волокна."
            });
            // Feet and Hands pieces carry the smallest Protection values, 0.02 to 0.08, so they
            // add little toward the 0.8 cap.
            Add(new ItemDef
            {
                Id = ItemId.FootWraps, Name = "Обмотки для ног", Use = ItemUse.Armor, Slot = ArmorSlot.Feet,
                Protection = 0.02f, Desc = "Полосы плотного волокна, намотанные на ступни. Лучше, чем босиком."
            });
            Add(new ItemDef
            {
                Id = ItemId.LeatherBoots, Name = "Кожаные сапоги", Use = ItemUse.Armor, Slot = ArmorSlot.Feet,
                Protection = 0.05f, Desc = "Сшиты из шкур на толстой подошве, смягчают прыжки с высоты."
            });
            Add(new ItemDef
            {
                Id = ItemId.MilitaryBoots, Name = "Армейские ботинки", Use = ItemUse.Armor, Slot = ArmorSlot.Feet,
                Protection = 0.08f, Desc = "Высокие ботинки на шнуровке с рифлёной подошвой и жёстким носком."
            });
            Add(new ItemDef
            {
                Id = ItemId.HandWraps, Name = "Обмотки для рук", Use = ItemUse.Armor, Slot = ArmorSlot.Hands,
                Protection = 0.02f, Desc = "Ладони и костяшки в полосах волокна, кончики пальцев свободны."
            });
            Add(new ItemDef
            {
                Id = ItemId.LeatherGloves, Name = "Кожаные перчатки", Use = ItemUse.Armor, Slot = ArmorSlot.Hands,
                Protection = 0.04f, Desc = "Мягкая кожа: инструмент не натирает ладони, работа идёт быстрее."
            });
            Add(new ItemDef
            {
                Id = ItemId.TacticalGloves, Name = "Тактические перчатки", Use = ItemUse.Armor, Slot = ArmorSlot.Hands,
                Protection = 0.06f, Desc = "Плотная ткань с накладками на костяшках и цепкими пальцами."
            });
            // Stack = 1 keeps the item to one per slot and keeps the stack note out of StatsText,
            // which prints it only above 1.
            Add(new ItemDef { Id = ItemId.GarageDoor, Name = "Гаражные ворота", Stack = 1, Desc = "Рулонные ворота из стальных ламелей с кодовым замком. Вешаются в проём для ворот из меню строительства." });
            Add(new ItemDef { Id = ItemId.BlueFuel, Name = "Синее топливо", Stack = 5, Desc = "Канистра густого синего горючего. Горит жарче всего на острове: только для большой плавильни на складе." });
            Add(new ItemDef { Id = ItemId.LockedCrate, Name = "Запертый ящик", Stack = 1, Desc = "Тяжёлый стальной ящик на заваренных замках. Не открыть ничем, кроме жара большой плавильни." });

            // запчасти
            AddPart(ItemId.Gear, "Шестерни", 20, "Зубчатые колёса из старых механизмов. Ворота, ловушки, тяжёлое оружие.");
            // These AddPart calls, starting with Gear just above, mark each item as a component so
            // StatsText appends its recycling output; the number is the stack limit.
            AddPart(ItemId.Spring, "Пружина", 20, "Стальная пружина. Без неё не работает ни один автоматический механизм.");
            AddPart(ItemId.Pipe, "Стальная труба", 20, "Обрезок толстостенной трубы: стволы, самопалы, ракеты.");
            AddPart(ItemId.Rope, "Верёвка", 50, "Скручена из волокна. Арбалеты, броня, ремни.");
            AddPart(ItemId.Tarp, "Брезент", 20, "Плотная прорезиненная ткань. Перерабатывается в волокно.");
            AddPart(ItemId.SewingKit, "Швейный набор", 20, "Иглы, нитки и шило. Кожаная и стальная одежда.");
            AddPart(ItemId.SheetMetal, "Листовой металл", 20, "Ровные стальные листы для брони.");
            AddPart(ItemId.Blade, "Стальное полотно", 20, "Заготовка клинка из рессоры. Мечи, копья, катаны.");
            AddPart(ItemId.PistolFrame, "Рамка пистолета", 10, "Рамка со спуском и затвором. Основа пистолета.");
            AddPart(ItemId.SmgFrame, "Корпус пистолета-пулемёта", 10, "Ствольная коробка под пистолетный патрон. Только из военного лута.");
            AddPart(ItemId.RifleFrame, "Ствольная коробка винтовки", 10, "Самая ценная деталь: из неё собирают винтовки и автоматы.");
            AddPart(ItemId.Electronics, "Электроника", 50, "Платы и провода из разбитых приборов. Взрыватели и сложные устройства.");
            // The bottle's five sips appear as the literal 5 in this description, in
            // ChargeCapacity and in StatsText's Drink case, so changing the capacity means editing
            // all three. Water is the per-sip thirst gain that StatsText reports.
            Add(new ItemDef
            {
                Id = ItemId.WaterBottle, Name = "Фляга", Use = ItemUse.Drink, Water = 20, Cooldown = 0.9f,
                Range = 3.2f, Desc = "Наберите воды в пресном озере и пейте в пути. Вмещает " + 5 + " глотков."
            });
            // CannedFood sets both Restore and Water, so its stats line shows hunger and thirst
            // gains together.
            Add(new ItemDef
            {
                Id = ItemId.CannedFood, Name = "Консервы", Stack = 10, Use = ItemUse.Food, Restore = 30f, Water = 5,
                Cooldown = 0.8f, Desc = "Тушёные бобы из старых запасов. Сытно, и немного утоляет жажду."
            });
            Add(new ItemDef { Id = ItemId.WheelSet, Name = "Комплект колёс", Stack = 1, Desc = "Четыре колеса на дисках, ещё держат воздух. Нужны, чтобы починить ржавый пикап." });
            Add(new ItemDef { Id = ItemId.EnginePart, Name = "Детали двигателя", Stack = 5, Desc = "Поршни, ремни и свечи из-под капотов брошенных машин. Нужны для ремонта пикапа." });
            Add(new ItemDef { Id = ItemId.CarBattery, Name = "Аккумулятор", Stack = 1, Desc = "Тяжёлый автомобильный аккумулятор, заряд ещё есть. Без него пикап не заведётся." });

            // --- автотурель ---
            Add(new ItemDef
            {
                Id = ItemId.Turret, Name = "Автотурель", Stack = 1,
                Desc = "Пулемёт на треноге с поворотной головой. Ставится из меню строительства только в зоне своего шкафа; сам стреляет по чужакам в секторе ±" + 60
                    + "° на " + 30 + " м. Патроны 7.62 — в его ящик (E)."
            });

            // These assignments must come after the Add calls. Add stores the ItemDef object
            // itself, so setting a field here changes the entry Get returns. A later Add of these
            // ids would replace the object and drop the water values.
            Defs[(int)ItemId.Berries].Water = 6;
            Defs[(int)ItemId.Tuber].Water = 3;
            Defs[(int)ItemId.BakedTuber].Water = 2;
        }

        /// <summary>
        /// Wraps Add for craft parts: each gets Component = true and no Use.
        /// </summary>
        static void AddPart(ItemId id, string name, int stack, string desc)
        {
            Add(new ItemDef { Id = id, Name = name, Stack = stack, Component = true, Desc = desc });
        }

        /// <summary>Ёмкость: глотки во фляге или патроны в магазине.</summary>
        public static int ChargeCapacity(ItemId id)
        {
            // Only WaterBottle has the fixed capacity of 5 sips. Every other id, including
            // non-weapons, goes to Weapons.MagSize, so that method's answer decides the result.
            return id == ItemId.WaterBottle ? 5 : Weapons.MagSize(id);
        }

        /// <summary>
        /// Registers a definition by writing into the slot for the id's byte value, replacing any
        /// earlier definition. An id at or above 102 throws IndexOutOfRangeException inside the
        /// static constructor.
        /// </summary>
        static void Add(ItemDef d)
        {
            Defs[(byte)d.Id] = d;
        }

        /// <summary>
        /// Registers a gun: sets Use to Ranged and takes Cooldown from Weapons.Get, discarding any
        /// value set in the initializer. The result of Weapons.Get is used without a null check, so
        /// every id passed here needs a Weapons entry.
        /// </summary>
        static void AddGun(ItemDef d)
        {
            d.Use = ItemUse.Ranged;
            d.Cooldown = Weapons.Get(d.Id).Cooldown;
            Add(d);
        }

        /// <summary>
        /// Never returns null while slot 0 is filled: ids past the table and ids that were never
        /// registered both get the None definition.
        /// </summary>
        public static ItemDef Get(ItemId id)
        {
            int i = (byte)id;
            // The i >= 0 test can't fail because i comes from a byte; the length and null tests do
            // the work.
            return i >= 0 && i < Defs.Length && Defs[i] != null ? Defs[i] : Defs[0];
        }

        public static bool IsValid(ItemId id)
        {
            // Checks only the byte range 1 to 101 and doesn't look at Defs. An unregistered id in
            // that range still counts as valid, while Get returns the None entry for it.
            return (byte)id > 0 && (byte)id < Defs.Length;
        }

        /// <summary>Одежда попадает только в свой слот: ботинок не натянешь на голову.</summary>
        public static bool FitsWear(ItemId id, int slot)
        {
            // The piece's Slot is compared as a byte with the wear slot index, so the wear
            // inventory's slot indices must match ArmorSlot's values. Any non-armor item,
            // including None, fails.
            ItemDef d = Get(id);
            return d.Use == ItemUse.Armor && (byte)d.Slot == slot;
        }

        /// <summary>Суммарная защита комплекта, не больше 0.8.</summary>
        public static float Protection(Inventory wear)
        {
            float p = 0f;
            // A null inventory counts as nothing worn.
            if (wear == null)
            {
                return 0f;
            }
            // Sums every non-empty slot without checking Use or Slot, and relies on FitsWear to
            // have kept other items out of the wear inventory.
            foreach (ItemStack s in wear.Slots)
            {
                if (!s.IsEmpty)
                {
                    p += Items.Get(s.Item).Protection;
                }
            }
            // Example: MetalHelmet 0.2, MetalChest 0.35, HidePants 0.12, MilitaryBoots 0.08 and
            // TacticalGloves 0.06 add up to 0.81, which the cap turns into 0.8.
            return Math.Min(p, 0.8f);
        }

        public static string CategoryName(CraftCategory c)
        {
            // Any category not listed above gets the explosives label from the default branch.
            switch (c)
            {
                case CraftCategory.Tools: return "Инструменты";
                case CraftCategory.Weapons: return "Оружие";
                case CraftCategory.Ammo: return "Патроны";
                case CraftCategory.Resources: return "Ресурсы";
                case CraftCategory.Medical: return "Медицина";
                case CraftCategory.Clothing: return "Одежда";
                default: return "Взрывчатка";
            }
        }

        public static string SlotName(ArmorSlot s)
        {
            // Legs has no case of its own: it and any other value fall to the default, which
            // returns the legs label.
            switch (s)
            {
                case ArmorSlot.Head: return "Голова";
                case ArmorSlot.Body: return "Тело";
                case ArmorSlot.Feet: return "Обувь";
                case ArmorSlot.Hands: return "Перчатки";
                default: return "Ноги";
            }
        }

        static string Num(float v)
        {
            // Formats with at most two decimals and a dot separator, whatever the current culture:
            // 0.85f gives 0.85, 1.5f gives 1.5 and 3f gives 3.
            return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Одна строка подробностей: урон, скорость, запас, дальность.</summary>
        public static string StatsText(ItemDef d)
        {
            // Collects the pieces in order and joins them with commas at the end. The weapon
            // branch rewrites entries by index, so parts[0] must stay the damage entry and the
            // cooldown entry must be last when it is replaced.
            var parts = new System.Collections.Generic.List<string>();
            switch (d.Use)
            {
                case ItemUse.Melee:
                case ItemUse.Ranged:
                    // Damage goes first and the cooldown second; either may be rewritten below.
                    parts.Add("Урон " + Num(d.PlayerDamage));
                    parts.Add("удар раз в " + Num(d.Cooldown) + " с");
                    // A Weapons entry switches to firearm-style stats: the cooldown entry becomes
                    // rounds per minute, with a prefix for automatic fire mode.
                    var w = Weapons.Get(d.Id);
                    if (w != null)
                    {
                        parts[parts.Count - 1] = (w.Mode == FireMode.Auto ? "автоматический, " : "")
                            + Num(w.Rpm) + " выстр/мин";
                        // Multi-pellet weapons append the pellet count to the damage entry at
                        // index 0.
                        if (w.Pellets > 1)
                        {
                            parts[0] += " (" + w.Pellets + " дробин)";
                        }
                        parts.Add("магазин " + w.MagSize + ", перезарядка " + Num(w.ReloadSeconds) + " с");
                        // Projectiles other than arrows get a blast radius entry; arrows are
                        // skipped even though they are projectiles.
                        if (w.Projectile && !w.Arrow)
                        {
                            parts.Add("взрыв " + Num(w.SplashRadius) + " м");
                        }
                        // The ammo name, in lower case, closes the firearm details.
                        parts.Add(Items.Get(d.Ammo).Name.ToLowerInvariant());
                    }
                    else if (d.Use == ItemUse.Ranged)
                    {
                        // Лук: урон растёт до полной тетивы, а не до полной обоймы.
                        parts[parts.Count - 1] = "полное натяжение " + Num(Ranged.Get(d.Id)?.DrawSeconds ?? 1f) + " с";
                        // For a ranged item with no Weapons entry, such as the bow, the line above
                        // replaced the cooldown entry with the full draw time, defaulting to 1 s
                        // when Ranged has no entry. The ammo name follows.
                        parts.Add(Items.Get(d.Ammo).Name.ToLowerInvariant());
                    }
                    else
                    {
                        // A plain melee weapon keeps its cooldown entry and adds its structure
                        // damage.
                        parts.Add("постройкам " + Num(d.StructureDamage));
                    }
                    // Throwable melee or ranged items get a throw note after the main figures.
                    if (Ranged.Throwable(d.Id))
                    {
                        parts.Add("можно метнуть (держите ПКМ)");
                    }
                    // Gathering.Bite decides whether the wood entry appears, but the number
                    // printed is the raw GatherWood. The marks note is added when Gathering.Spots
                    // returns true for trees.
                    if (Gathering.Bite(d, d.Id, NodeKind.Tree) > 0)
                    {
                        parts.Add("дерево +" + d.GatherWood + (Gathering.Spots(d.Id, NodeKind.Tree) ? " (метки)" : ""));
                    }
                    if (Gathering.Bite(d, d.Id, NodeKind.Stone) > 0)
                    {
                        parts.Add("камень и руда +" + d.GatherOre + (Gathering.Spots(d.Id, NodeKind.Stone) ? " (блеск)" : ""));
                    }
                    break;
                case ItemUse.Food:
                    // Example for Berries: Restore 20, the Water 6 set in the constructor and
                    // Stack 20 give "Сытость +20, жажда +6, в стопке до 20".
                    parts.Add("Сытость +" + Num(d.Restore));
                    if (d.Water > 0)
                    {
                        parts.Add("жажда +" + Num(d.Water));
                    }
                    break;
                case ItemUse.Drink:
                    // The sip count is the same literal 5 that ChargeCapacity uses; it is not read
                    // from that method.
                    parts.Add("Жажда +" + Num(d.Water) + " за глоток, " + 5 + " глотков");
                    break;
                case ItemUse.Heal:
                    parts.Add("Здоровье +" + Num(d.Restore));
                    break;
                case ItemUse.Explosive:
                    parts.Add("Урон постройкам " + Num(d.StructureDamage));
                    break;
                case ItemUse.Armor:
                    // Adding 0.5 before the int cast rounds to the nearest percent, so 0.27 shows
                    // 27 and a product just below a whole number isn't cut down.
                    // WearRules.EffectText supplies any extra wear note.
                    parts.Add(Items.SlotName(d.Slot) + ", защита " + ((int)(d.Protection * 100f + 0.5f)) + "%"
                        + (d.CoversFace ? ", закрывает лицо" : "") + WearRules.EffectText(d.Id));
                    break;
            }
            if (d.Component)
            {
                // This runs for any Use, so a part's recycling output follows whatever its Use
                // case added.
                parts.Add("компонент для крафта, в переработчике — " + Recycling.OutputText(d.Id));
            }
            if (d.Stack > 1)
            {
                // Items with a stack limit of 1, such as the garage door or car battery, get no
                // stack note.
                parts.Add("в стопке до " + d.Stack);
            }
            // An item whose Use has no case, that is not a component and that stacks to 1 yields
            // an empty string.
            return string.Join(", ", parts);
        }
    }
}
