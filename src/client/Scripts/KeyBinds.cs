using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    // Keys you can rebind, all current defaults.
    public static class KeyBinds
    {
        public enum Act
        {
            Forward, Back, Left, Right, Sprint,
            Jump, Crouch, CrouchHold,
            Attack, Aim, Use, Reload,
            Inventory, Build, Talk, Social,
            Rotate, Demolish, Lock, View,
            Up, Down, AutoRun, Map,
            Count,
        }

        public struct Def
        {
            public string Id;
            public string Name;       // Shown in the menu.
            public KeyCode Key;
            public KeyContext Ctx;
        }

        // Built from the shared defaults.
        public static readonly Def[] All = MakeAll();

        static Def[] MakeAll()
        {
            var a = new Def[KeyDefaults.All.Length];
            for (int i = 0; i < a.Length; i++)
            {
                var d = KeyDefaults.All[i];
                a[i] = new Def { Id = d.Id, Name = d.Name, Key = (KeyCode)d.Key, Ctx = d.Ctx };
            }
            return a;
        }

        public static KeyCode Key(Act a)
        {
            var d = All[(int)a];
            return (KeyCode)Settings.Hud.KeyOr(d.Id, (int)d.Key);
        }

        public static bool IsDefault(Act a)
        {
            var d = All[(int)a];
            return !Settings.Hud.Keys.ContainsKey(d.Id);
        }

        public static void Set(Act a, KeyCode k)
        {
            var d = All[(int)a];
            if (k == d.Key) Settings.Hud.Keys.Remove(d.Id);
            else Settings.Hud.Keys[d.Id] = (int)k;
            Settings.Dirty = true;
        }

        // What every action is bound to RIGHT NOW, as the ints clashes work in.
        static int[] Current()
        {
            int[] c = new int[All.Length];
            for (int i = 0; i < c.Length; i++) c[i] = (int)Key((Act)i);
            return c;
        }

        // Take the key; whatever had it moves to this action's old key.
        // Returns a message for the player, empty when there is nothing to say.
        public static string Rebind(Act a, KeyCode k)
        {
            int from = (int)a;
            int[] cur = Current();
            int old = cur[from];
            if (KeyDefaults.Canon((int)k) == KeyDefaults.Canon(old))
                return "";

            // A key already bound to another action sends that action to the old key,
            // so the pair trades places. A blocked key is refused.
            int j = KeyDefaults.ClashWith(from, (int)k, cur, out string block);
            if (block != null)
                return "«" + Name(k) + "» занята: " + block + ". Выберите другую клавишу.";

            Set(a, k);
            if (j < 0) return "";
            Set((Act)j, (KeyCode)old);
            return "«" + Name(k) + "» была у «" + All[j].Name + "»: теперь у него «" + Name((KeyCode)old) + "».";
        }

        // Every action whose key clashes with another lights up.
        public static bool[] Clashing()
        {
            bool[] on = new bool[All.Length];
            foreach (var (a, b, _) in KeyDefaults.Clashes(Current()))
            {
                on[a] = true;
                if (b >= 0) on[b] = true;
            }
            return on;
        }

        // Back to the keys the game shipped with.
        public static void ResetAll()
        {
            Settings.Hud.Keys.Clear();
            Settings.Dirty = true;
        }

        // A left modifier also accepts its right twin.
        static KeyCode Twin(KeyCode k) => k switch
        {
            KeyCode.LeftAlt => KeyCode.RightAlt,
            KeyCode.LeftControl => KeyCode.RightControl,
            KeyCode.LeftShift => KeyCode.RightShift,
            _ => KeyCode.None,
        };

        public static bool Held(Act a)
        {
            KeyCode k = Key(a);
            if (k == KeyCode.None) return false;
            KeyCode t = Twin(k);
            return Input.GetKey(k) || (t != KeyCode.None && Input.GetKey(t));
        }

        public static bool Down(Act a)
        {
            KeyCode k = Key(a);
            if (k == KeyCode.None) return false;
            KeyCode t = Twin(k);
            return Input.GetKeyDown(k) || (t != KeyCode.None && Input.GetKeyDown(t));
        }

        public static string Name(KeyCode k) => k switch
        {
            KeyCode.Mouse0 => "ЛКМ",
            KeyCode.Mouse1 => "ПКМ",
            KeyCode.Mouse2 => "СКМ",
            KeyCode.Mouse3 => "Мышь 4",
            KeyCode.Mouse4 => "Мышь 5",
            KeyCode.Space => "Пробел",
            KeyCode.LeftShift or KeyCode.RightShift => "Shift",
            KeyCode.LeftControl or KeyCode.RightControl => "Ctrl",
            KeyCode.LeftAlt or KeyCode.RightAlt => "Alt",
            KeyCode.Return => "Enter",
            KeyCode.Equals => "=",
            KeyCode.Minus => "-",
            KeyCode.Numlock => "Num Lock",
            KeyCode.None => "—",
            _ when k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9 => ((int)k - (int)KeyCode.Alpha0).ToString(),
            _ => k.ToString(),
        };
    }
}
