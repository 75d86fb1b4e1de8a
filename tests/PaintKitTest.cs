/*
 * Gives each test its own builder scene and helpers that start its coroutines, read its private
 * fields through reflection, read shader colours from a renderer's property block, and clear or
 * count files under Unity's temporary cache path.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using DORNEMEX.CarManager;
using DORNEMEX.Types;
using DORNEMEX.UI.PaintKitTextureBuilder;
using DORNEMEX.UI.Screens.Common_PaintKit;
using PaintKitExample;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PaintKitTests
{
    // Each test gets the example's scene anew; the kit is a singleton, so tests run one at a time.
    public abstract class PaintKitTest
    {
        protected readonly PaintKitCarTextureBuilder m_builder = PaintKitScene.Build();

        protected void run(IEnumerator routine)
        {
            m_builder.StartCoroutine(routine);
        }

        protected T field<T>(string name)
        {
            // GetField returns null for an unknown or public field name, so a wrong name fails
            // here with a NullReferenceException.
            return (T)typeof(PaintKitCarTextureBuilder).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(m_builder);
        }

        protected string texture_name(string material_field)
        {
            return field<Material>(material_field).mainTexture.name;
        }

        protected PaintKitDecalSet decal_set(CarModel model, LeagueType league)
        {
            // Single throws unless exactly one set matches both the model and the league.
            return field<PaintKitDecalSet[]>("m_decal_sets").Single(set => set.m_car_model == model && set.m_league == league);
        }

        protected static Color color(MeshRenderer renderer, string property)
        {
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            return block.GetColor(property);
        }

        protected static void clear_cache()
        {
            // Deletes each subfolder with its contents but leaves files lying directly in the
            // cache folder.
            foreach (string folder in Directory.GetDirectories(Application.temporaryCachePath))
            {
                Directory.Delete(folder, true);
            }
        }

        protected static int cached_files(string subdir)
        {
            // Counts only files directly in the subfolder and throws if the subfolder doesn't
            // exist.
            return Directory.GetFiles(Path.Combine(Application.temporaryCachePath, subdir)).Length;
        }
    }
}
