/*
 * Gives shared access to the game data and to the player's saved paint kit and career character,
 * which are read from PlayerPrefs as JSON.
 */
using Newtonsoft.Json;
using UnityEngine;
using DORNEMEX.GameManager;
using DORNEMEX.Types;
using DORNEMEX.UI.PaintKitTextureBuilder;
using DORNEMEX.Utility;

namespace DORNEMEX.GameState
{
    public static class GSProxy
    {
        public static readonly GameStateProvider gameState = new GameStateProvider();
        public static readonly PlayerState playerState = new PlayerState();
    }

    public class GameStateProvider
    {
        public GameDataManager GetGameDataProvider()
        {
            // Returns the same GameDataManager every time. It is built on the first call, which is
            // when the car number files are read.
            return BaseSingleton<GameDataManager>.Instance;
        }
    }

    public class PlayerState
    {
        public const string PAINT_KIT_KEY_PREFIX = "PaintKitDefinition_";

        // No save, a broken one or one of another league gives the league's default.
        public PaintKitCarTextureBuilder.PaintKitDefinition GetPaintKitDefinition(LeagueType league)
        {
            try
            {
                // The key joins the prefix and the league name, for example
                // "PaintKitDefinition_CUP".
                return PaintKitCarTextureBuilder.PaintKitDefinition.DeserializeFromJSON(PlayerPrefs.GetString(PAINT_KIT_KEY_PREFIX + league), league);
            }
            catch (JsonException)
            {
                return PaintKitCarTextureBuilder.PaintKitDefinition.MakeDefault(league);
            }
        }
    }

    public static class CareerCharacterState
    {
        public const string CHARACTER_KEY = "CareerCharacterState";

        public static bool IsValid()
        {
            // HasKey is checked first. Saved JSON of null, or a parse error, gives a null state
            // and so false.
            return PlayerPrefs.HasKey(CHARACTER_KEY) && GetCharacterState() != null;
        }

        public static CharacterManager.CharacterState GetCharacterState()
        {
            try
            {
                return JsonConvert.DeserializeObject<CharacterManager.CharacterState>(PlayerPrefs.GetString(CHARACTER_KEY));
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
