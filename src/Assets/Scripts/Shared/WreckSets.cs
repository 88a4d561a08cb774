/*
 * Groups wreck models into themed sets, maps location tags to those sets, and picks a concrete
 * model for a spawn point by set, size class and seed. Size comes from a model's length in
 * WreckShapes, so Pick skips models without a loaded shape. When nothing fits, Pick falls back to
 * WreckModel.Code, the built-in shape. Name and SourceNumber map each model to its display name
 * and number.
 */
using System.Collections.Generic;

namespace GaldaLix.Shared
{
    /// <summary>
    /// Тематические наборы остовов: точка с таким location берет модель из набора.
    /// </summary>
    public static class WreckSets
    {
        public static readonly WreckSet Military = new WreckSet {
            Id = "military", Name = "Военная техника",
            Models = new[] { WreckModel.Jeep, WreckModel.Armoured, WreckModel.Ambulance, WreckModel.Kung } };

        public static readonly WreckSet CivilRoad = new WreckSet {
            Id = "civil", Name = "Гражданские машины у дороги",
            Models = new[] { WreckModel.Sedan1, WreckModel.Sedan2, WreckModel.Crashed, WreckModel.Zil, WreckModel.Fiat } };

        public static readonly WreckSet CityBurnt = new WreckSet {
            Id = "city", Name = "Город: сгоревшие машины",
            Models = new[] { WreckModel.Van, WreckModel.Burnt, WreckModel.Police } };

        public static readonly WreckSet BusStop = new WreckSet {
            Id = "busstop", Name = "Остановка",
            Models = new[] { WreckModel.Bus } };

        /// <summary>
        /// Each set appears once.
        /// </summary>
        public static readonly WreckSet[] All = { Military, CivilRoad, CityBurnt, BusStop };

        public static readonly Dictionary<string, WreckSet> Locations = new Dictionary<string, WreckSet>
        {
            { "warehouse", Military },
            { "warehouse-road", CivilRoad },
            { "roadside", CivilRoad },
            { "roadside-city", CityBurnt },
            { "busstop", BusStop },
        };

        public static WreckSet For(string location)
        {
            // Unknown tags fall back to CivilRoad; a null tag makes Dictionary.TryGetValue throw
            // ArgumentNullException.
            return Locations.TryGetValue(location, out var set) ? set : CivilRoad;
        }

        /// <summary>Размер по длине остова.</summary>
        public static WreckSize SizeOf(WreckModel m)
        {
            // Models without a shape count as Car.
            var sh = WreckShapes.Get(m);
            if (sh == null)
            {
                return WreckSize.Car;
            }
            float span = sh.MaxZ - sh.MinZ;
            // Over 7.5 long is Bus, over 5.6 is Lorry, otherwise Car; e.g. a span of 6.0 gives
            // Lorry.
            return span > 7.5f ? WreckSize.Bus : span > 5.6f ? WreckSize.Lorry : WreckSize.Car;
        }

        /// <summary>Модель из набора нужного размера, иначе не крупнее его. На
        /// пустом выборе — встроенный код.</summary>
        public static WreckModel Pick(WreckSet set, WreckSize size, int seed)
        {
            // First pass keeps exact size matches; only if there are none, the second keeps loaded
            // models whose WreckSize byte is not above the requested one.
            var fit = new List<WreckModel>();
            foreach (var m in set.Models)
            {
                if (WreckShapes.Get(m) != null && SizeOf(m) == size)
                {
                    fit.Add(m);
                }
            }
            if (fit.Count == 0)
            {
                foreach (var m in set.Models)
                {
                    if (WreckShapes.Get(m) != null && (byte)SizeOf(m) <= (byte)size)
                    {
                        fit.Add(m);
                    }
                }
            }
            // The seed goes through uint so a negative seed still gives a valid index: -1 with 3
            // models is 4294967295 % 3 = 0.
            return fit.Count == 0 ? WreckModel.Code : fit[(int)((uint)seed % (uint)fit.Count)];
        }

        public static string Name(WreckModel m)
        {
            switch (m)
            {
                case WreckModel.Jeep:
                    return "Разбитый армейский джип";
                case WreckModel.Armoured:
                    return "Брошенный броневик";
                case WreckModel.Ambulance:
                    return "Армейская «скорая»";
                case WreckModel.Kung:
                    return "Кунг (будка грузовика)";
                case WreckModel.Sedan1:
                    return "Брошенный седан";
                case WreckModel.Sedan2:
                    return "Ржавый седан";
                case WreckModel.Crashed:
                    return "Разбитый внедорожник";
                case WreckModel.Zil:
                    return "Бортовой грузовик";
                case WreckModel.Bus:
                    return "Старый автобус";
                case WreckModel.Van:
                    return "Сгнивший фургон";
                case WreckModel.Fiat:
                    return "Сгнившая малолитражка";
                case WreckModel.Burnt:
                    return "Сгоревшая машина";
                case WreckModel.Police:
                    return "Сгоревший патрульный седан";
                default:
                    return "Брошенная машина";
            }
        }

        /// <summary>Номер исходной модели; 0 — нет.</summary>
        public static int SourceNumber(WreckModel m)
        {
            // Each model returns its own enum value; Code and unlisted values give 0.
            switch (m)
            {
                case WreckModel.Jeep:
                    return 213;
                case WreckModel.Armoured:
                    return 214;
                case WreckModel.Ambulance:
                    return 215;
                case WreckModel.Kung:
                    return 216;
                case WreckModel.Sedan1:
                    return 217;
                case WreckModel.Sedan2:
                    return 218;
                case WreckModel.Crashed:
                    return 219;
                case WreckModel.Zil:
                    return 230;
                case WreckModel.Bus:
                    return 235;
                case WreckModel.Van:
                    return 248;
                case WreckModel.Fiat:
                    return 249;
                case WreckModel.Burnt:
                    return 250;
                case WreckModel.Police:
                    return 251;
            }
            return 0;
        }
    }
}
