/*
 * Lists the rebindable actions with their default keys and the fixed bindings players cannot
 * reassign, and checks a set of key choices for conflicts. A key array runs parallel to All:
 * DefaultKeys builds one, and ClashWith and Clashes read it by the same index. Each entry is
 * compared with the Fixed bindings first and then with the other rebindable ones. Two bindings
 * clash when Canon maps them to the same nonzero key and their KeyContext values share a bit, so a
 * right modifier and its left twin count as one key. Both tables are built at type initialisation,
 * and nothing here changes them afterwards.
 */
using System.Collections.Generic;

namespace GaldaLix.Shared
{
    /// <summary>
    /// Каталог клавиш для переназначения.
    /// Только кодовые дефолты: игрок сбрасывает в них, очищая сохранения.
    /// Числа — значения Unity KeyCode.
    /// </summary>
    public static class KeyDefaults
    {
        /// <summary>
        /// One binding: an identifier, a visible name, a default key and the contexts where the key
        /// is active. The same struct serves both All and Fixed.
        /// </summary>
        public struct Def
        {
            public string Id;   // ключ в PlayerPrefs (k.<Id>)
            public string Name; // как игроку видно в списке
            public int Key;
            public KeyContext Ctx; // где действует: пересечение даёт конфликт
            public Def(string id, string name, int key, KeyContext ctx)
            {
                Id = id; Name = name; Key = key; Ctx = ctx;
            }
        }

        // Значения Unity KeyCode. В Shared прямой ссылки на UnityEngine нет.
        public const int Tab = 9;
        public const int Return = 13;
        public const int Escape = 27;
        public const int Space = 32;
        public const int Equals = 61;
        public const int Alpha0 = 48;
        public const int A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103;
        public const int L = 108, M = 109, P = 112, Q = 113, R = 114, S = 115, T = 116;
        public const int V = 118, W = 119;
        public const int UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276;
        public const int F1 = 282;
        public const int RightShift = 303, LeftShift = 304;
        public const int RightControl = 305, LeftControl = 306;
        public const int RightAlt = 307, LeftAlt = 308;
        public const int Mouse0 = 323, Mouse1 = 324;

        /// <summary>
        /// The bindings players cannot reassign: menu, admin panel, chat, hit, alt and the four
        /// arrows, plus slots 1 to 9.
        /// </summary>
        private static Def[] BuildFixed()
        {
            var list = new List<Def>
            {
                new Def("esc", "Меню / закрыть", Escape, KeyContext.Any),
                new Def("admin", "Админ-панель", F1, KeyContext.Any),
                new Def("chat", "Чат", Return, KeyContext.Any),
                new Def("hit", "Удар (F)", F, KeyContext.Foot),
                new Def("alt", "Курсор / обзор", LeftAlt, KeyContext.Foot),
                new Def("arrows.up", "Стрелка вверх", UpArrow, KeyContext.Vehicle),
                new Def("arrows.down", "Стрелка вниз", DownArrow, KeyContext.Vehicle),
                new Def("arrows.left", "Стрелка влево", LeftArrow, KeyContext.Vehicle),
                new Def("arrows.right", "Стрелка вправо", RightArrow, KeyContext.Vehicle),
            };
            // Slot keys come from the digit row: Alpha0 + n gives 49 for slot 1 through 57 for
            // slot 9.
            for (int n = 1; n <= 9; n++)
                list.Add(new Def("slot" + n, "Слот " + n, Alpha0 + n, KeyContext.Foot));
            return list.ToArray();
        }

        /// <summary>Правые Control, Shift и Alt приводятся к левым.</summary>
        public static int Canon(int k)
        {
            if (k == RightControl) return LeftControl;
            if (k == RightShift) return LeftShift;
            if (k == RightAlt) return LeftAlt;
            return k;
        }

        /// <summary>Пересекающиеся контексты и одна клавиша — конфликт.</summary>
        public static bool Clash(int a, KeyContext ca, int b, KeyContext cb)
        {
            // A zero key never clashes on either side, because Canon returns a nonzero value for
            // every nonzero key. Contexts are compared as bits. In the defaults, sprint
            // (LeftShift, Foot) and up (LeftShift, Vehicle) clash only if Foot and Vehicle share a
            // bit.
            return a != 0 && Canon(a) == Canon(b) && (ca & cb) != 0;
        }

        // Проверка нового значения клавиши i: сначала фиксированные, затем
        // остальные. Возвращает индекс конфликтующей клавиши или -1;
        // fixedHit — имя фиксированной клавиши при конфликте с ней.
        public static int ClashWith(int i, int key, IReadOnlyList<int> keys,
            out string fixedHit)
        {
            // fixedHit starts null. A -1 result with fixedHit still null means no clash, and -1
            // with a name means a Fixed binding blocks the key.
            fixedHit = null;
            // The contexts are those of the action being changed. keys[i] is skipped below, so the
            // action's old value never counts against its new one.
            KeyContext ctx = All[i].Ctx;
            foreach (var d in Fixed)
            {
                if (Clash(key, ctx, d.Key, d.Ctx)) { fixedHit = d.Name; return -1; }
            }
            // keys must hold at least All.Length entries in All's order. Only the first clashing
            // index is returned.
            for (int j = 0; j < All.Length; j++)
            {
                if (j != i && Clash(key, ctx, keys[j], All[j].Ctx)) return j;
            }
            return -1;
        }

        // Все конфликты набора: (i, j, имя второй клавиши); для фиксированной j = -1.
        public static List<(int, int, string)> Clashes(IReadOnlyList<int> keys)
        {
            var res = new List<(int, int, string)>();
            for (int i = 0; i < All.Length; i++)
            {
                foreach (var d in Fixed)
                {
                    if (Clash(keys[i], All[i].Ctx, d.Key, d.Ctx))
                        res.Add((i, -1, d.Name));
                }
                // Starting j at i + 1 reports each clashing pair of rebindable actions once, named
                // by the later action. A Fixed clash is reported separately for every action that
                // hits it.
                for (int j = i + 1; j < All.Length; j++)
                {
                    if (Clash(keys[i], All[i].Ctx, keys[j], All[j].Ctx))
                        res.Add((i, j, All[j].Name));
                }
            }
            return res;
        }

        /// <summary>
        /// Builds a fresh array in All's order on each call, so it can be edited and passed to
        /// ClashWith or Clashes.
        /// </summary>
        public static int[] DefaultKeys()
        {
            var res = new int[All.Length];
            for (int i = 0; i < res.Length; i++) res[i] = All[i].Key;
            return res;
        }

        /// <summary>
        /// The order of entries here is the index that DefaultKeys, ClashWith and Clashes use for
        /// every keys array.
        /// </summary>
        public static readonly Def[] All =
        {
            new Def("fwd", "Вперёд", W, KeyContext.Any),
            new Def("back", "Назад", S, KeyContext.Any),
            new Def("left", "Влево", A, KeyContext.Any),
            new Def("right", "Вправо", D, KeyContext.Any),
            new Def("sprint", "Бег", LeftShift, KeyContext.Foot),
            new Def("jump", "Прыжок / ручник", Space, KeyContext.Any),
            new Def("crouch", "Присесть (переключить)", C, KeyContext.Foot),
            new Def("crouchhold", "Присесть (держать)", LeftControl, KeyContext.Foot),
            new Def("attack", "Удар / огонь", Mouse0, KeyContext.Foot),
            new Def("aim", "Прицел", Mouse1, KeyContext.Foot),
            new Def("use", "Взять / сесть", E, KeyContext.Any),
            new Def("reload", "Перезарядка / улучшить", R, KeyContext.Any),
            new Def("inv", "Вещи", Tab, KeyContext.Any),
            new Def("build", "Строить", B, KeyContext.Foot),
            new Def("talk", "Голос (микрофон)", V, KeyContext.Any),
            new Def("social", "Команда, клан и голос", P, KeyContext.Any),
            new Def("rotate", "Повернуть постройку", T, KeyContext.Foot),
            new Def("demolish", "Снести постройку", G, KeyContext.Foot),
            new Def("lock", "Пароль своей двери", L, KeyContext.Foot),
            new Def("view", "Вид: третье лицо / транспорт", Q, KeyContext.Any),
            new Def("up", "Вертолёт: вверх", LeftShift, KeyContext.Vehicle),
            new Def("down", "Вертолёт: вниз", LeftControl, KeyContext.Vehicle),
            new Def("autorun", "Автобег вперёд", Equals, KeyContext.Foot),
            new Def("map", "Карта", M, KeyContext.Any),
        };

        // Фиксированные клавиши, их конфликт запрещён.
        public static readonly Def[] Fixed = BuildFixed();
    }
}
