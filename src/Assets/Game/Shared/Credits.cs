/*
 * Builds the ordered list of typed lines that the menu's credits box shows, from the constant
 * titles, source notes, credit strings and name/licence pairs declared here. Roll sets the order,
 * and small helpers each append one line of a given Kind to a list that Roll creates and passes
 * down. Head adds the spacing and the section headings. The model sections close with their own
 * licence lines, while the other sections print a name, then its licence, for each entry. Nothing
 * is cached, so each call to Roll builds the whole roll again from the constants.
 */
using System.Collections.Generic;

namespace GaldaLix.Shared;

/// <summary>What the main menu's credits box rolls: the thanks, the tools, and the
/// licences everything borrowed — content or an algorithm — was taken under.</summary>
public static class Credits
{
    /// <summary>
    /// Every Line carries one of these tags so a reader of the roll can tell headings, notes,
    /// names, credits and licences apart; Space and Logo lines are always given empty text by the
    /// code below.
    /// </summary>
    public enum Kind { Logo, Header, Note, Name, Credit, Licence, Space }

    /// <summary>
    /// The primary-constructor parameters are copied into readonly fields, so a Line cannot be
    /// changed after it is built.
    /// </summary>
    public readonly struct Line(Kind kind, string text)
    {
        public readonly Kind Kind = kind;
        public readonly string Text = text;
        /// <summary>
        /// Joins the enum name and the text, so a Header line with text "X" prints as "Header: X";
        /// Space and Logo lines end in ": " with nothing after it.
        /// </summary>
        public override string ToString() => Kind + ": " + Text;
    }

    /// <summary>
    /// A named work and its licence text; Flat prints the Name first and the Licence on the next
    /// line, so the two always appear together.
    /// </summary>
    public sealed class Entry(string name, string licence)
    {
        public readonly string Name = name;
        public readonly string Licence = licence;
    }

    /// <summary>
    /// Used only as the very first heading of the roll, which is why Head puts no blank line above
    /// it.
    /// </summary>
    public const string Game = "RaidLand";
    public const string Tagline = "Сетевая игра о выживании на острове";
    public const string Studio = "Команда RaidLand";
    public const string ThankYou = "Спасибо за игру!";

    public const string WeaponModelsTitle = "Модели оружия";
    public const string WeaponModelsSource = "Sketchfab: CC BY 4.0 и Sketchfab Standard";
    /// <summary>
    /// Each string is printed whole as one Credit line, in array order, so adding or reordering an
    /// item here needs no change to Roll.
    /// </summary>
    public static readonly string[] WeaponModels =
    {
        "\"Homemade gun\" by author01 (https://sketchfab.com/3d-models/homemade-gun-25bca56161fd42f9b165590607d20570), CC BY 4.0, modified",
        "\"Homemade pipe gun\" by author02 (https://sketchfab.com/3d-models/homemade-pipe-gun-b529ded6b2854021a2ef133f4f9e0e57), CC BY 4.0, modified",
        "\"Homemade SMG\" by author03 (https://sketchfab.com/3d-models/homemade-smg-7663ba7c28294519813fab77855b7c22), CC BY 4.0, modified",
        "\"Homemade_AR\" by author04 (https://sketchfab.com/3d-models/homemade-ar-af9b3652389047d09fbc7b8e9efed471), CC BY 4.0, modified",
        "\"LMG\" by author05 (https://sketchfab.com/3d-models/lmg-8c24d7374ea64bdab1c30f49c69d5ed8), CC BY 4.0, modified",
        "\"M1911 | Post Apocalyptic Series\" by author06 (https://sketchfab.com/3d-models/m1911-post-apocalyptic-series-c8c38ab6df6f4b059a8af2f4b972776a), CC BY 4.0, modified",
        "\"makeshift rusty rifle\" by author07 (https://sketchfab.com/3d-models/makeshift-rusty-rifle-c2df27f6815a42ac87ad68d7d67eec3b), CC BY 4.0, modified",
        "\"RPG-7\" by author08 (https://sketchfab.com/3d-models/rpg-7-6c8683f0dbc04d75b610a2e656e639a8), CC BY 4.0, modified",
        "\"low-poly MG-08\" by author09 (https://sketchfab.com/3d-models/low-poly-mg-08-9663a9148db14ed29155b69aaa16db10), CC BY 4.0, modified",
        "\"Homemade Crossbow\" by author10 (https://sketchfab.com/3d-models/homemade-rossbow-f0979d023477443cac94f09feefcb4c2), CC BY 4.0, modified",
        "\"Post Apocalyptic Axe\" by author11 (https://sketchfab.com/3d-models/post-apocalyptic-axe-abab1aed04fe408188887d950b2a2e5e), CC BY 4.0, modified",
        "\"Stone Axe\" by author12 (https://sketchfab.com/3d-models/stone-axe-3b634530c2f54128a150f723b6822d7b), CC BY 4.0, modified",
        "\"Post Apoc Machete\" by author13 (https://sketchfab.com/3d-models/post-apoc-machete-0997381737184f98a32c1c47e72da695), CC BY 4.0, modified",
        "\"Brake disc battle axe\" by author14 (https://sketchfab.com/3d-models/brake-disc-battle-axe-a9fbfc4f3f504b3e94b0bd767bf55213), CC BY 4.0, modified",
        "\"Thompson submachine gun\" by author15 (https://sketchfab.com/3d-models/thompson-submachine-gun-5fe11dfebf734b4aa49c43545397abd1), CC BY 4.0, modified",
        "\"Scythe-Hammer Weapon\" by author16 (https://sketchfab.com/3d-models/scythe-hammer-weapon-450d63463b7244b4b0810cb14e1dc5d9), CC BY 4.0, modified",
        "\"Flare Gun\" by author17 (https://sketchfab.com/3d-models/flare-gun-ca3695b7ecaf4e35a8b3f2e1ffb84c2c), CC BY 4.0, modified",
        "\"chainsaw\" by author18 (https://sketchfab.com/3d-models/chainsaw-4d5b45d5156749498514a7149b438d2f), Sketchfab Standard licence, modified",
    };
    /// <summary>
    /// Printed as a Licence line right after the last weapon credit, with OwnModels after it; the
    /// weapon section is the only one that closes with two licence lines.
    /// </summary>
    public const string CcBy =
        "Лицензия CC BY 4.0: https://creativecommons.org/licenses/by/4.0/ ; "
        + "Sketchfab Standard: https://sketchfab.com/licenses — модели уменьшены, "
        + "перетекстурированы и разделены на детали.";
    public const string OwnModels = "Самодельное оружие, постройки и остальное — свои модели проекта.";

    public const string AnimalModelsTitle = "Модели животных";
    public const string AnimalModelsSource = "Sketchfab: CC BY 4.0; Unity Asset Store";
    public static readonly string[] AnimalModels =
    {
        "\"Realistic Animated Doe 3D Model\" by WildMesh 3D (https://sketchfab.com/3d-models/realistic-animated-doe-3d-model-b6172618aa304473a4cf7b9246c0a218), CC BY 4.0, modified",
        "\"Realistic Animated Elk 3D Model\" by WildMesh 3D (https://sketchfab.com/3d-models/realistic-animated-elk-3d-model-787834f9caa2474d9f1814b807c072d7), CC BY 4.0, modified",
        "\"Realistic Animated Bear 3D Model\" by WildMesh 3D (https://sketchfab.com/3d-models/realistic-animated-bear-3d-model-bffc3c87d2d148ff8533e1cc8a11c9f1), CC BY 4.0, modified",
        "Волк: \"Realistic Furry Wolf (FREE sample REALISTIC FOREST ANIMALS)\", Rip Vertices Studio, Unity Asset Store (Standard Unity Asset Store EULA)",
        "Кабан: \"Wild Boar - Free sample Ultrarealistic Forest Animals\", Rip Vertices Studio, Unity Asset Store (Standard Unity Asset Store EULA)",
    };
    /// <summary>
    /// The section notes like this one are printed as Licence lines, not as Note lines, so they
    /// come after the section's credits instead of under its heading.
    /// </summary>
    public const string AnimalModelsNote =
        "Модели пересобраны на свой скелет, упрощены (LOD), анимации запечены заново, "
        + "мех-карточки убраны.";

    public const string VehicleModelsTitle = "Машины";
    public const string VehicleModelsSource = "Sketchfab: CC BY 4.0";
    public static readonly string[] VehicleModels =
    {
        "\"Destroyed Jeep\" by author19 (https://sketchfab.com/3d-models/49b3cf79f1c74aeead480f407793ef21), CC BY 4.0, modified",
        "\"Armoured Truck - Wrecked\" by author20 (https://sketchfab.com/3d-models/47fd963028384551b96d859cc2162927), CC BY 4.0, modified",
        "\"M725 Military Ambulance\" by author21 (https://sketchfab.com/3d-models/fbeafdb305114e4eb331d1b69d5fe094), CC BY 4.0, modified",
        "\"Abandoned soviet military body-van KUNG\" by author22 (https://sketchfab.com/3d-models/ed8dd9fe963347b1bedf3a46fc3aa42c), CC BY 4.0, modified",
        "\"Abandoned Generic Sedan 1 - Game Ready\" by author23 (https://sketchfab.com/3d-models/6a2169dafc254f399387a679305bb1bf), CC BY 4.0, modified",
        "\"Abandoned Generic Sedan 2 - Game Ready\" by author23 (https://sketchfab.com/3d-models/db2df46c49f9441286c84c66208ef7ac), CC BY 4.0, modified",
        "\"Crashed Abandoned Car - Game Ready\" by author23 (https://sketchfab.com/3d-models/66ef51a84c9843dda53bf0b4b9020011), CC BY 4.0, modified",
        "\"Rusty Abandoned Truck with Interior - Game Ready\" by author23 (https://sketchfab.com/3d-models/68f715c39c07464db59e099bb8dc2d4e), CC BY 4.0, modified",
        "\"Zil 130\" by author24 (https://sketchfab.com/3d-models/f0eb399e57a249a7b7dd4058c64cf7b5), CC BY 4.0, modified",
        "\"Abandoned Old Bus\" by author25 (https://sketchfab.com/3d-models/7acca98c959a4740b5aa8a42647dfc58), CC BY 4.0, modified",
        "\"Old decayed van wreck with garbage\" by author26 (https://sketchfab.com/3d-models/4bdaf5ebd80644cf91960d398ffaf0f8), CC BY 4.0, modified",
        "\"Fiat 500 C Belvedere 1950 heavily decayed\" by author26 (https://sketchfab.com/3d-models/def7ae128fbd45f88104051f0a4d3443), CC BY 4.0, modified",
        "\"Burnt Car\" by author20 (https://sketchfab.com/3d-models/a588154a74a64bdd92024cbeee0aef43), CC BY 4.0, modified",
        "\"Free Burned Police Cars\" by author21 (https://sketchfab.com/3d-models/ad16f7085cb047b494997cf9efed5059), CC BY 4.0, modified",
    };
    public const string VehicleModelsNote =
        "Модели упрощены, текстуры перезапечены, двери, капот и багажник разделены, "
        + "эмблемы и надписи убраны.";

    /// <summary>
    /// The props are declared before the airdrop section, but Roll prints the airdrop section
    /// first; the screen order comes from Roll, not from the order of the declarations.
    /// </summary>
    public const string PropModelsTitle = "Ящики, шкаф, печь, плавильня";
    public const string PropModelsSource = "Sketchfab: CC BY 4.0";
    public static readonly string[] PropModels =
    {
        "\"A Wooden Crate\" by author27 (https://sketchfab.com/3d-models/a-wooden-crate-4ae035ea89ea40bbaa82403b9c36afab), CC BY 4.0, modified",
        "\"Steel Box\" by author28 (https://sketchfab.com/3d-models/steel-box-5f50066a5a154386b201d11c9d99fefb), CC BY 4.0, modified",
        "\"Rusty Industrial Wardrobe\" by author29 (https://sketchfab.com/3d-models/rusty-industrial-wardrobe-4543aa4f542c46c3945c22568423cade), CC BY 4.0, modified",
        "\"Medieval Furnace\" by author30 (https://sketchfab.com/3d-models/medieval-furnace-4d7530836bf644e08328bc6f6c1fadc0), CC BY 4.0, modified",
        "\"Low-pol Furnace\" by author31 (https://sketchfab.com/3d-models/low-pol-furnace-30f3ad44e42342b7b32a3b2cd49517fd), CC BY 4.0, modified",
    };
    public const string PropModelsNote =
        "Модели упрощены, перетекстурированы, крышки ящиков отделены; "
        + "синяя канистра — своя перекраска.";

    public const string AirdropModelsTitle = "Авиасброс";
    public const string AirdropModelsSource = "Sketchfab: CC BY 4.0";
    public static readonly string[] AirdropModels =
    {
        "\"Army Green Supply Crate\" by author32 (https://sketchfab.com/3d-models/army-green-supply-crate-3a1d6ffce80a4f7789aee5fabe627b83), CC BY 4.0, modified",
        "\"Army Parachute\" by author33 (https://sketchfab.com/3d-models/army-parachute-af52e08feebc4d94a244692212ac25bb), CC BY 4.0, modified",
        "\"YC-130(Prototype of C-130)\" by author34 (https://sketchfab.com/3d-models/yc-130prototype-of-c-130-11d237757851434ab5cb853db80376bb), CC BY 4.0, modified",
    };
    public const string AirdropModelsNote =
        "Модели подогнаны по размеру, текстуры перезапечены.";

    public const string SoundTitle = "Звук";
    /// <summary>
    /// Sound, Textures, Characters and Tech are Entry arrays; Roll gives their headings no note, so
    /// the first Name line comes right after the Header.
    /// </summary>
    public static readonly Entry[] Sound =
    {
        new(
            "Sonniss — GDC Game Audio Bundle",
            "Записи десятков студий звукозаписи; royalty-free: https://sonniss.com/gdc-bundle-license/"),
        new("Kenney — Interface Sounds, RPG Audio", "CC0: https://kenney.nl"),
        new("OpenGameArt.org — вода, шаги, огонь", "CC0: https://opengameart.org"),
    };

    public const string TexturesTitle = "Текстуры";
    public static readonly Entry[] Textures =
    {
        new("ambientCG", "CC0: https://ambientcg.com"),
        new(
            "Poly Haven",
            "Текстуры и модели окружения; CC0: https://polyhaven.com"),
        new(
            "Summer Engine Asset Library — «Explosive C4», author35",
            "Модель заряда C4; CC0 1.0: https://www.summerengine.com/asset-store/library-explosive-c4"),
    };

    public const string CharactersTitle = "Персонажи";
    public static readonly Entry[] Characters =
    {
        new("MakeHuman 1.1", "Базовая модель, скелет, кожа и одежда своих персонажей; CC0"),
        new("Adobe Mixamo", "Персонажи и анимации"),
    };

    public const string TechTitle = "Технологии";
    public static readonly Entry[] Tech =
    {
        new("Unity 6", "Игровой движок"),
        new("LiteNetLib — author36", "MIT License, Copyright (c) 2025 author36"),
    };

    /// <summary>The lines in the order they roll: the game, then its authors, then
    /// every body of work it was made from — with the licence each one is under
    /// printed beside it, so the credit and its terms are the same fact.</summary>
    public static List<Line> Roll()
    {
        // A fresh list on every call, so a caller that edits the result does not affect later
        // rolls.
        var rolled = new List<Line>();

        // "Разработка" is a heading like its neighbours, not a name.
        Head(Game, null, rolled);
        Name(Tagline, rolled);
        // The null note means this heading gets no Note line; the Space before it still appears
        // because the list already holds the title and the tagline.
        Head("Разработка", null, rolled);
        Name(Studio, rolled);
        // Every model section has the same shape: a Space line, the Header, its source as a Note,
        // one Credit line per array item, then its closing Licence line or lines; 18 weapon items
        // make 3 + 18 + 2 = 23 lines.
        Head(WeaponModelsTitle, WeaponModelsSource, rolled);
        foreach (var item in WeaponModels)
        {
            Credit(item, rolled);
        }
        Licence(CcBy, rolled);
        Licence(OwnModels, rolled);
        Head(AnimalModelsTitle, AnimalModelsSource, rolled);
        foreach (var item in AnimalModels)
        {
            Credit(item, rolled);
        }
        Licence(AnimalModelsNote, rolled);
        Head(VehicleModelsTitle, VehicleModelsSource, rolled);
        foreach (var item in VehicleModels)
        {
            Credit(item, rolled);
        }
        Licence(VehicleModelsNote, rolled);
        // Airdrop comes before props here; swapping these two blocks reorders the screen without
        // touching the data.
        Head(AirdropModelsTitle, AirdropModelsSource, rolled);
        foreach (var item in AirdropModels)
        {
            Credit(item, rolled);
        }
        Licence(AirdropModelsNote, rolled);
        Head(PropModelsTitle, PropModelsSource, rolled);
        foreach (var item in PropModels)
        {
            Credit(item, rolled);
        }
        Licence(PropModelsNote, rolled);
        // From here on the sections have no source note, and each Entry adds two lines, so Sound
        // with 3 entries adds Space, Header and 6 more lines.
        Head(SoundTitle, null, rolled);
        Flat(Sound, rolled);
        Head(TexturesTitle, null, rolled);
        Flat(Textures, rolled);
        Head(CharactersTitle, null, rolled);
        Flat(Characters, rolled);
        Head(TechTitle, null, rolled);
        Flat(Tech, rolled);
        // The closing thanks goes through Head, so it is set off by a Space line like any other
        // section, with no note under it.
        Head(ThankYou, null, rolled);
        // The Logo line is always last and has empty text; it gets no Space line before it,
        // because only Head adds spacing.
        rolled.Add(new Line(Kind.Logo, ""));
        return rolled;
    }

    /// <summary>
    /// The title and the optional note go through the same call, so the note always follows its own
    /// heading and never comes before the blank line.
    /// </summary>
    static void Head(string title, string? note, List<Line> rolled)
    {
        // The blank line goes between sections — before every heading but the first,
        // so a block reading as header, note and names holds together, and the game
        // title opens the roll without one above it.
        if (rolled.Count > 0)
        {
            // Checking the list's count stands in for an "is first" flag: on an empty list
            // Head(Game, null) adds only the Header, and every later heading first adds a Space
            // line.
            rolled.Add(new Line(Kind.Space, ""));
        }
        rolled.Add(new Line(Kind.Header, title));
        // Only null skips the note; an empty string would still add a Note line with no text in
        // it.
        if (note != null)
        {
            rolled.Add(new Line(Kind.Note, note));
        }
    }

    /// <summary>
    /// Each of these helpers appends exactly one line of its kind at the end of the list and adds
    /// no spacing, so blank lines appear only where Head puts them.
    /// </summary>
    static void Name(string text, List<Line> rolled) => rolled.Add(new Line(Kind.Name, text));

    static void Credit(string text, List<Line> rolled) => rolled.Add(new Line(Kind.Credit, text));

    static void Licence(string text, List<Line> rolled) => rolled.Add(new Line(Kind.Licence, text));

    /// <summary>
    /// Prints a section that has no per-item credits: each Entry becomes two lines in array order.
    /// </summary>
    static void Flat(Entry[] items, List<Line> rolled)
    {
        foreach (var item in items)
        {
            // Name comes before Licence so that each licence text sits right under the work it
            // covers; Tech's 2 entries give Name, Licence, Name, Licence.
            Name(item.Name, rolled);
            Licence(item.Licence, rolled);
        }
    }
}
