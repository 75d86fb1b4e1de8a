/*
 * Loads the career car numbers from the streaming assets folder. The list reads a JSON array of
 * number and image entries, loads each image file from the same folder into a sprite, and keeps
 * them in file order for lookup by position or by number. GameDataManager builds the list when it
 * is constructed, so a missing data or image file makes construction throw.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using DORNEMEX.Types.Serializables;

namespace DORNEMEX.GameManager
{
    public class GameDataManager
    {
        const string CAR_NUMBER_FOLDER = "carnumbers";
        const string CAR_NUMBER_FILE = "carnumbers.json";

        public CareerCarNumberList careerCarNumberList;

        public GameDataManager()
        {
            careerCarNumberList = new CareerCarNumberList(Path.Combine(Application.streamingAssetsPath, CAR_NUMBER_FOLDER), CAR_NUMBER_FILE);
        }
    }

    public interface ICareerCarNumberInfo
    {
        CareerCarNumberId id { get; }
        Sprite numTexture { get; }
    }

    public class CareerCarNumberInfo : ICareerCarNumberInfo
    {
        public CareerCarNumberId id { get; set; }
        public Sprite numTexture { get; set; }
    }

    // Read from a data file that lists each car number with its number image, in the same folder.
    public class CareerCarNumberList
    {
        class CarNumberEntry
        {
            public int number;
            public string image;
        }

        readonly List<ICareerCarNumberInfo> m_numbers = new List<ICareerCarNumberInfo>();

        public CareerCarNumberList(string folder, string data_file)
        {
            var entries = JsonConvert.DeserializeObject<List<CarNumberEntry>>(File.ReadAllText(Path.Combine(folder, data_file)));
            foreach (CarNumberEntry entry in entries)
            {
                // LoadImage replaces the 0 by 0 size with the image's own size, and the sprite
                // rectangle then uses that size.
                var texture = new Texture2D(0, 0, TextureFormat.RGBA32, false);
                texture.LoadImage(File.ReadAllBytes(Path.Combine(folder, entry.image)));
                // An entry image of "numbers/24.png" names the texture "24".
                texture.name = Path.GetFileNameWithoutExtension(entry.image);
                Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                m_numbers.Add(new CareerCarNumberInfo { id = new CareerCarNumberId(entry.number), numTexture = sprite });
            }
        }

        public ICareerCarNumberInfo this[int index]
        {
            get { return m_numbers[index]; }
        }

        public int Count
        {
            get { return m_numbers.Count; }
        }

        public ICareerCarNumberInfo GetById(CareerCarNumberId id)
        {
            // The first entry with that number in file order wins. Later duplicates are reached
            // only by index, and a number that is not listed gives null.
            return m_numbers.FirstOrDefault(info => info.id.Equals(id));
        }

        public bool ContainsId(CareerCarNumberId id)
        {
            return GetById(id) != null;
        }
    }
}
