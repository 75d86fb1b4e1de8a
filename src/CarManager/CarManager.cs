/*
 * Defines car makes, rim materials and appearance ids, with checks that a value is one the code
 * names, and a set that records which appearances have gone stale.
 */
using System;
using System.Collections.Generic;
using DORNEMEX.Types;

namespace DORNEMEX.CarManager
{
    // Numbered in the order in which the paint kit reads the makes from its asset names.
    public enum CarModel
    {
        FORD,
        CHEVY,
        TOYOTA
    }

    public static class CarManager
    {
        public static bool IsValidRacingCarModel(CarModel model)
        {
            // A number cast to CarModel that is not one of the three names gives false.
            return model == CarModel.FORD || model == CarModel.CHEVY || model == CarModel.TOYOTA;
        }
    }

    public static class TireLoader
    {
        public enum RIM_MAT_NAMES
        {
            CHROME,
            BLACK,
            SILVER,
            GOLD,
            GUNMETAL,
            WHITE,
            RED,
            BLUE,
            BRONZE,
            COPPER,
            MATTE_BLACK,
            POLISHED
        }

        public static bool IsValidRimMat(RIM_MAT_NAMES rim_mat)
        {
            // Enum.IsDefined checks the exact value, so (RIM_MAT_NAMES)12, one past POLISHED,
            // gives false.
            return Enum.IsDefined(typeof(RIM_MAT_NAMES), rim_mat);
        }
    }

    public struct CarAppearanceId
    {
        public static readonly CarAppearanceId CAREER_ID = new CarAppearanceId("career");

        readonly string m_key;

        CarAppearanceId(string key)
        {
            m_key = key;
        }

        /// <summary>
        /// For CUP the key is "local_CUP". Each call makes a new id, but ids with the same key are
        /// equal under the struct's default value equality.
        /// </summary>
        public static CarAppearanceId GetLocalCustomAppearanceId(LeagueType league)
        {
            return new CarAppearanceId("local_" + league);
        }
    }

    // Appearances whose textures changed; whoever shows a car builds a stale one again.
    public static class CarAppearanceManager
    {
        static readonly HashSet<CarAppearanceId> g_stale_appearances = new HashSet<CarAppearanceId>();

        public static void InvalidateCarAppearance(CarAppearanceId id)
        {
            // Adding an id that is already in the set changes nothing.
            g_stale_appearances.Add(id);
        }
    }
}
