/*
 * Parses the arguments, builds the paint kit objects, starts random paint job generation into the
 * folder, then prints each expected output file with its size.
 */
using System;
using System.IO;
using System.Linq;
using DORNEMEX.GameManager;
using DORNEMEX.Types;
using DORNEMEX.UI.PaintKitTextureBuilder;

namespace PaintKitExample
{
    // Does the host's part: builds the scene, then runs GenerateRandomPaintjobs as a coroutine.
    // Usage: Example <folder> <league> <count> [-batchmode]
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Any argument starting with '-' is dropped, so -batchmode may appear anywhere and is
            // not counted.
            string[] positional = args.Where(arg => !arg.StartsWith("-")).ToArray();
            LeagueType league;
            int count;
            // DIRT and MAX parse but fail IsValidLeague. Enum.TryParse also accepts numbers, so
            // "1" means XFINITY.
            if (positional.Length != 3 || !Enum.TryParse(positional[1], out league) || !LeagueManager.IsValidLeague(league) || !int.TryParse(positional[2], out count))
            {
                Console.Error.WriteLine("usage: Example <folder> <CUP|XFINITY|TRUCK> <count> [-batchmode]");
                return 2;
            }
            string folder = positional[0];
            Directory.CreateDirectory(folder);

            PaintKitCarTextureBuilder builder = PaintKitScene.Build();
            builder.StartCoroutine(builder.GenerateRandomPaintjobs(folder, league, count));

            // With count 2 this lists paintjob0.png, carnumber0.png, outfit0.png and hat0.png,
            // then the same four with 1. FileInfo.Length throws if any of these files is absent.
            for (int i = 0; i < count; ++i)
            {
                foreach (string kind in new[] { "paintjob", "carnumber", "outfit", "hat" })
                {
                    string file = Path.Combine(folder, kind + i + ".png");
                    Console.WriteLine(file + " " + new FileInfo(file).Length + " bytes");
                }
            }
            return 0;
        }
    }
}
