namespace GaldaLix.Shared
{
    // Имена звуков и правила выбора без UnityEngine.
    public static class SoundBank
    {
        // Звук выстрела — по типу оружия, а не по предмету: близкие стволы делят один ключ.
        public static string GunKey(ItemId gun) => gun switch
        {
            ItemId.Pistol => "pistol",
            ItemId.HeavyPistol => "hpistol",
            ItemId.Rifle => "rifle",
            ItemId.Smg or ItemId.DrumSmg => "smg",
            ItemId.AssaultRifle => "ar",
            ItemId.MachineGun => "mg",
            ItemId.PipeGun or ItemId.PipeShotgun => "pipe",
            ItemId.Bow => "bow",
            ItemId.Crossbow => "xbow",
            ItemId.RocketLauncher => "rocket",
            ItemId.FlareGun => "flare",
            _ => "ar",
        };

        // Лук и арбалет — тихое оружие.
        public static bool Quiet(string key) => key == "bow" || key == "xbow";

        // Ближний звук и дальний — разными ключами.
        public static string Shot(string key) => "shot_" + key;
        public static string ShotFar(string key) => "shotfar_" + key;
        public static string Mech(string key) => "mech_" + key;   // затвор/взвод

        // Перезарядка: извлечение и вставка магазина.
        public static string ReloadOut(string key) => "rlout_" + key;
        public static string ReloadIn(string key) => "rlin_" + key;

        // Удар пули, удар в ближнем бою и шаг — по поверхности.
        public static string Rack(string key) => "rack_" + key;
        public static string Bullet(SurfaceKind m) => "bullet_" + Name(m);
        public static string Melee(SurfaceKind m) => "melee_" + Name(m);
        public static string Step(SurfaceKind m) => "step_" + Name(m);

        // Какой семьёй рикошета отзывается поверхность: металл и техника — лязг, камень — визг.
        // null — без рикошета.
        public const float RicochetChance = 0.35f;
        public static string Ricochet(SurfaceKind m) => m switch
        {
            SurfaceKind.Metal or SurfaceKind.Vehicle => "ricochet_metal",
            SurfaceKind.Stone => "ricochet_stone",
            _ => null,
        };

        public static string Name(SurfaceKind m) => m switch
        {
            SurfaceKind.Dirt => "dirt", SurfaceKind.Grass => "grass", SurfaceKind.Sand => "sand",
            SurfaceKind.Wood => "wood", SurfaceKind.Stone => "stone", SurfaceKind.Metal => "metal",
            SurfaceKind.Flesh => "flesh", SurfaceKind.Vehicle => "metal",
            _ => "water",
        };

        // Обратно: поверхность по имени.
        public static SurfaceKind? Parse(string name)
        {
            for (var m = SurfaceKind.Dirt; m <= SurfaceKind.Vehicle; m++)
                if (Name(m) == name) return m;
            return null;
        }

        // Все ключи звуков оружия.
        public static readonly string[] GunKeys =
        {
            "pistol", "hpistol", "smg", "ar", "mg", "rifle", "pipe", "rocket", "xbow", "bow", "guard", "flare",
        };
    }
}
