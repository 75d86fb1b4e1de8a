/*
 * Builds the objects that PaintKitCarTextureBuilder expects. Build makes one GameObject carrying a
 * TextureSwapper and the builder, fills the builder's fields through reflection with new
 * renderers, materials, cameras and decal sets, and returns the builder. Every material made along
 * the way goes into one list, which becomes the swapper's material array at the end so the swapper
 * can reach each material by name. Build also hooks sceneLoaded, so the outfit texture scene gets
 * a root with blank style sprites when it is later loaded.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using DORNEMEX.CarManager;
using DORNEMEX.GameManager;
using DORNEMEX.UI.PaintKitTextureBuilder;
using DORNEMEX.UI.Screens.Common_PaintKit;

namespace PaintKitExample
{
    // Builds in code what the paint kit's scene asset holds, and sets the [SerializeField] fields
    // by name as Unity's serializer would.
    public static class PaintKitScene
    {
        const string OUTFIT_SCENE_NAME = "PaintKitOutfitTextures";

        public static PaintKitCarTextureBuilder Build()
        {
            // Removing the handler before adding it keeps a single subscription however often
            // Build runs, so a loaded outfit scene gets one root rather than one per call.
            SceneManager.sceneLoaded -= on_scene_loaded;
            SceneManager.sceneLoaded += on_scene_loaded;

            // Every make_material call below adds to this list, and the swapper's array keeps the
            // list's order.
            var materials = new List<Material>();
            var builder_object = new GameObject("PaintKitCarTextureBuilder");
            TextureSwapper swapper = builder_object.AddComponent<TextureSwapper>();
            PaintKitCarTextureBuilder builder = builder_object.AddComponent<PaintKitCarTextureBuilder>();

            set_field(builder, "m_root_node", new GameObject("PaintKitRoot"));
            set_field(builder, "m_texture_swapper", swapper);
            foreach (string name in new[] { "m_square_pinstriping_mesh", "m_square_logo_and_detail_mesh", "m_car_base_color",
                "m_outfit_pinstriping_mesh", "m_outfit_logo_and_detail_mesh", "m_hat_pinstriping_mesh", "m_hat_logo_and_detail_mesh" })
            {
                set_field(builder, name, make_renderer(name));
            }
            foreach (string name in new[] { "m_logos_and_detail_lines_mat", "m_career_sponsor_mat", "m_pinstriping",
                "m_number_pinstriping", "m_hat_pinstriping", "m_hat_overlay" })
            {
                set_field(builder, name, make_material(name, materials));
            }
            foreach (string name in new[] { "m_car_cam", "m_car_number_cam", "m_outfit_cam", "m_hat_cam" })
            {
                set_field(builder, name, new GameObject(name).AddComponent<Camera>());
            }
            // Present and future sets differ only by the name prefix. With three models and the
            // three leagues that GetValidLeagues returns, each call gives nine sets, eighteen in
            // all.
            set_field(builder, "m_decal_sets", make_decal_sets("", materials));
            set_field(builder, "m_decal_sets_future", make_decal_sets("future_", materials));

            OutfitDecalSet outfit_set = new GameObject("OutfitDecalSet").AddComponent<OutfitDecalSet>();
            outfit_set.chest = make_material("outfit_chest", materials);
            outfit_set.rshoulder = make_material("outfit_rshoulder", materials);
            outfit_set.lshoulder = make_material("outfit_lshoulder", materials);
            outfit_set.back = make_material("outfit_back", materials);
            outfit_set.hat = make_material("outfit_hat", materials);
            set_field(builder, "m_outfit_sets", new[] { outfit_set });

            set_field(builder, "m_career_sponsor_game_object", new GameObject("CareerSponsor"));
            set_field(builder, "m_invisible_texture", make_blank_sprite("invisible"));
            // This must stay last: ToArray copies the list as it is now, so a material made after
            // this line would be missing from the swapper.
            set_field(swapper, "m_materials", materials.ToArray());
            return builder;
        }

        /// <summary>
        /// Models are the outer loop, so the array holds FORD with each league, then CHEVY, then
        /// TOYOTA. With prefix "future_", TRUCK and CHEVY, the set is named "future_TRUCK_CHEVY",
        /// and its materials and renderers take that name plus a suffix.
        /// </summary>
        static PaintKitDecalSet[] make_decal_sets(string prefix, List<Material> materials)
        {
            var sets = new List<PaintKitDecalSet>();
            foreach (CarModel model in new[] { CarModel.FORD, CarModel.CHEVY, CarModel.TOYOTA })
            {
                foreach (var league in LeagueManager.GetValidLeagues())
                {
                    string name = prefix + league + "_" + model;
                    PaintKitDecalSet set = new GameObject(name).AddComponent<PaintKitDecalSet>();
                    set.m_car_model = model;
                    set.m_league = league;
                    // There is one material per DecalCarGraphicGroups value below MAX, so
                    // GetMaterial can index the array by the group's number.
                    var decal_materials = new Material[(int)PaintKitCarTextureBuilder.DecalCarGraphicGroups.MAX];
                    for (int i = 0; i < decal_materials.Length; ++i)
                    {
                        decal_materials[i] = make_material(name + "_" + (PaintKitCarTextureBuilder.DecalCarGraphicGroups)i, materials);
                    }
                    set_field(set, "m_decal_materials", decal_materials);
                    // Three renderers are for the full number, and two each for the ones digit and
                    // the tens digit.
                    set.m_number_mesh_renderers = new[] { make_renderer(name + "_number_left"), make_renderer(name + "_number_right"), make_renderer(name + "_number_roof") };
                    set.m_ones_number_mesh_renderers = new[] { make_renderer(name + "_ones_left"), make_renderer(name + "_ones_right") };
                    set.m_tens_number_mesh_renderers = new[] { make_renderer(name + "_tens_left"), make_renderer(name + "_tens_right") };
                    sets.Add(set);
                }
            }
            return sets.ToArray();
        }

        // The outfit scene holds the outfit and hat styles.
        static void on_scene_loaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != OUTFIT_SCENE_NAME)
            {
                return;
            }
            var root = new GameObject(OUTFIT_SCENE_NAME);
            PaintKitOutfitTextures textures = root.AddComponent<PaintKitOutfitTextures>();
            textures.outfit_pinstripe_sprite = new[] { make_blank_sprite("outfit_style_0"), make_blank_sprite("outfit_style_1"), make_blank_sprite("outfit_style_2") };
            textures.outfit_overlay_sprite = make_blank_sprite("outfit_overlay");
            textures.hat_pinstripe_sprite = new[] { make_blank_sprite("hat_style_0"), make_blank_sprite("hat_style_1") };
            textures.hat_overlay_sprite = make_blank_sprite("hat_overlay");
            // Without this the root would not be among the scene's root objects.
            SceneManager.MoveGameObjectToScene(root, scene);
        }

        static MeshRenderer make_renderer(string name)
        {
            return new GameObject(name).AddComponent<MeshRenderer>();
        }

        /// <summary>
        /// SetTexture in TextureSwapper matches against the name set here, and adding the material
        /// to the list is what puts it in the swapper.
        /// </summary>
        static Material make_material(string name, List<Material> materials)
        {
            var material = new Material(Shader.Find("Unlit/Transparent"));
            material.name = name;
            materials.Add(material);
            return material;
        }

        static Sprite make_blank_sprite(string name)
        {
            // Makes a 4 by 4 RGBA32 texture without mipmaps whose pixels are never written,
            // wrapped whole in a sprite with its pivot at the centre.
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            texture.name = name;
            return Sprite.Create(texture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
        }

        static void set_field(object target, string name, object value)
        {
            // Looks up public or non-public instance fields by exact name on the target's runtime
            // type. A misspelt name makes GetField return null, and SetValue then throws
            // NullReferenceException.
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
        }
    }
}
