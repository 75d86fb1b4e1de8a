/*
 * Stores a picked colour as indices into fixed tables. The palette type selects a colour list and
 * a shade count, the colour id picks the hex value, and the shade id moves that value toward black
 * or white. IsValid checks the indices, Randomize draws new ones, and GetColorBase turns them into
 * a Color.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

namespace DORNEMEX.UI.Screens.Common_PaintKit
{
    public enum PaletteType
    {
        Car,
        Outfit
    }

    // A colour picked from a palette by colour id and shade id.
    [Serializable]
    public class DORNEMEXColorPickerColor
    {
        // Each palette's colours as RGB hex; the middle shade is the colour itself, the shades
        // below it darker and those above it lighter.
        static readonly string[][] g_palette_colors = {
            new[] {
                "FFFFFF", "000000", "C0C0C0", "808080", "404040", "FF0000", "B22222", "800000", "FF4500", "FF8C00",
                "FFA500", "FFD700", "FFFF00", "9ACD32", "00FF00", "228B22", "006400", "00FA9A", "40E0D0", "00FFFF",
                "008B8B", "1E90FF", "0000FF", "00008B", "4B0082", "8A2BE2", "800080", "FF00FF", "FF69B4", "C71585",
                "8B4513", "D2691E", "F5DEB3", "708090", "B87333"
            },
            new[] {
                "FFFFFF", "000000", "808080", "FF0000", "800000", "FFA500", "FFFF00", "00FF00", "006400", "00FFFF",
                "0000FF", "000080", "800080", "FF69B4", "8B4513", "F5DEB3"
            }
        };
        /// <summary>
        /// Shade counts per palette, in PaletteType order: the car palette has 15 shades and the
        /// outfit palette only one, so outfit colours are never shaded.
        /// </summary>
        static readonly int[] g_palette_shades = { 15, 1 };

        public int color_id;
        public int shade_id;
        public PaletteType palette;
        public bool metallic;

        /// <summary>
        /// Newtonsoft builds saved colours through this constructor, matching its parameters to the
        /// JSON properties by name.
        /// </summary>
        [JsonConstructor]
        public DORNEMEXColorPickerColor(int color_id, int shade_id, PaletteType palette, bool metallic)
        {
            this.color_id = color_id;
            this.shade_id = shade_id;
            this.palette = palette;
            this.metallic = metallic;
        }

        public DORNEMEXColorPickerColor(DORNEMEXColorPickerColor other)
            : this(other.color_id, other.shade_id, other.palette, other.metallic)
        {
        }

        public bool IsValid()
        {
            // A palette value read from JSON can be any number, so it is range-checked before it
            // indexes the tables.
            int palette_idx = (int)palette;
            return palette_idx >= 0 && palette_idx < g_palette_colors.Length
                && color_id >= 0 && color_id < g_palette_colors[palette_idx].Length
                && shade_id >= 0 && shade_id < g_palette_shades[palette_idx];
        }

        public void Randomize(System.Random r, bool random_shade)
        {
            // The upper bound of Next is exclusive, so ids stay inside the palette. Without
            // random_shade the old shade is kept.
            color_id = r.Next(0, g_palette_colors[(int)palette].Length);
            if (random_shade)
            {
                shade_id = r.Next(0, g_palette_shades[(int)palette]);
            }
        }

        // The palette's colour for the ids, without the metallic finish.
        public Color GetColorBase()
        {
            // The hex text is read as one number: red in bits 16 to 23, green in 8 to 15 and blue
            // in 0 to 7. For example, 0x336699 gives red 0x33/255 = 0.2.
            int rgb = Convert.ToInt32(g_palette_colors[(int)palette][color_id], 16);
            var color = new Color(((rgb >> 16) & 0xFF) / 255.0f, ((rgb >> 8) & 0xFF) / 255.0f, (rgb & 0xFF) / 255.0f);
            int middle = g_palette_shades[(int)palette] / 2;
            // With 15 shades the middle is 7. Shade 3 gives -4/8 = -0.5, halfway to black, and
            // shade 14 gives 7/8 toward white. The ends, shades 0 and 14, stop 7/8 of the way.
            float amount = (shade_id - middle) / (float)(middle + 1);
            float target = amount < 0 ? 0.0f : 1.0f;
            amount = Math.Abs(amount);
            return new Color(color.r + (target - color.r) * amount, color.g + (target - color.g) * amount, color.b + (target - color.b) * amount);
        }
    }
}
