/*
 * Holds small game-wide managers: which leagues have a paint kit, the saved game year, DLC
 * ownership checked through the store, and the serialized outfit and hat state of a career
 * character.
 */
using System;
using UnityEngine;
using DORNEMEX.Types;
using DORNEMEX.UI.PaintKitTextureBuilder;
using DORNEMEX.UI.Screens.Common_PaintKit;
using PlatformStore;

namespace DORNEMEX.GameManager
{
    public static class LeagueManager
    {
        // DIRT has no paint kit bundles.
        static readonly LeagueType[] g_valid_leagues = { LeagueType.CUP, LeagueType.XFINITY, LeagueType.TRUCK };

        public static bool IsValidLeague(LeagueType league)
        {
            return Array.IndexOf(g_valid_leagues, league) >= 0;
        }

        public static LeagueType[] GetValidLeagues()
        {
            // Returns a copy, so a caller that changes the array cannot change the valid leagues.
            return (LeagueType[])g_valid_leagues.Clone();
        }
    }

    public class GameYearManager
    {
        public enum GameYear
        {
            PRESENT,
            FUTURE
        }

        const string GAME_YEAR_KEY = "GameYear";

        public GameYear GetCurrentYear()
        {
            GameYear year;
            // With no saved key GetString gives an empty string, which fails to parse and falls
            // back to PRESENT. A saved "1" parses as FUTURE.
            if (Enum.TryParse(PlayerPrefs.GetString(GAME_YEAR_KEY), out year))
            {
                return year;
            }
            return GameYear.PRESENT;
        }

        public static string GetYearDisplayString(GameYear year)
        {
            switch (year)
            {
                case GameYear.PRESENT: return "Present";
                case GameYear.FUTURE: return "Future";
            }
            // A value outside the two names gives an empty string.
            return string.Empty;
        }
    }

    // Paid content: the store says whether the DLC for that key and value is owned.
    public class DLCUnlockManager
    {
        public bool IsUnlocked(string key, string value)
        {
            // Key "a" and value "b" ask the store about "a.b".
            return StoreOwnership.IsOwned(key + "." + value);
        }
    }

    public static class CharacterManager
    {
        [Serializable]
        public class CharacterState
        {
            public DORNEMEXColorPickerColor OutfitColor1;
            public DORNEMEXColorPickerColor OutfitColor2;
            public DORNEMEXColorPickerColor OutfitColor3;
            public DORNEMEXColorPickerColor HatColor1;
            public DORNEMEXColorPickerColor HatColor2;
            public DORNEMEXColorPickerColor HatColor3;
            public int OutfitMatIdx;
            public int HatMatIdx;
            public PaintKitCarTextureBuilder.SpriteFinderData[] decals;
        }
    }
}
