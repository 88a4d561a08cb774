/*
 * Keeps the server choice as an index into Known, where an index of Known.Length stands for the
 * player's own address held in Custom. Load restores the choice by entry name from PlayerPrefs and
 * otherwise falls back to the passed saved address. Use maps an address to its known entry or to
 * the own slot. Save writes the choice name and the own address back.
 */
namespace GaldaLix.Client
{
    using UnityEngine;

    /// <summary>The known servers plus one address of the player's own, remembered between sessions.</summary>
    public static class ServerList
    {
        /// <summary>
        /// This is saved as the choice value to mark the own address, so it must differ from every
        /// Known name.
        /// </summary>
        public const string CustomName = "Свой адрес…";
        private const string ChoiceKey = "cinder.server";
        private const string CustomKey = "cinder.customAddress";

        public readonly struct Entry
        {
            public readonly string Name;
            public readonly string Address;

            public Entry(string name, string address)
            {
                Name = name;
                Address = address;
            }
        }

        public static readonly Entry[] Known =
        {
            new("Northshore · админ", "203.0.113.7:7777"),
            new("Локальный", "127.0.0.1"),
        };

        public static int Selected;
        public static string Custom = "";

        public static bool IsCustom => Selected >= Known.Length;

        public static string Address => IsCustom ? Custom : Known[Selected].Address;

        public static void Load(string savedAddress)
        {
            savedAddress = (savedAddress ?? "").Trim();
            Custom = PlayerPrefs.GetString(CustomKey, "");
            string choice = PlayerPrefs.GetString(ChoiceKey, "");
            if (choice == CustomName)
            {
                Selected = Known.Length;
                // An empty stored own address is filled from the saved address.
                if (Custom == "") Custom = savedAddress;
                return;
            }
            for (int i = 0; i < Known.Length; i++)
                if (Known[i].Name == choice) { Selected = i; return; }

            // No stored name matched, so entry 0 stays selected unless a saved address other than
            // the loopback one was given.
            Selected = 0;
            if (savedAddress == "" || savedAddress == "127.0.0.1") return;
            Use(savedAddress);
        }

        /// <summary>Holds an address the game was sent to (-connect, the USB relay): its known entry, else the own address.</summary>
        public static void Use(string address)
        {
            for (int i = 0; i < Known.Length; i++)
                if (Known[i].Address == address) { Selected = i; return; }

            // Any address not listed, including an empty one, becomes the own address.
            Selected = Known.Length;
            Custom = address;
        }

        public static void Save()
        {
            // The choice is saved by name rather than index, so reordering Known keeps it.
            PlayerPrefs.SetString(ChoiceKey, IsCustom ? CustomName : Known[Selected].Name);
            PlayerPrefs.SetString(CustomKey, Custom ?? "");
        }
    }
}
