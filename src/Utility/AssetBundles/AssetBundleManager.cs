/*
 * Keeps loaded bundles in a static dictionary by name. LoadBundleAsync runs as a coroutine and
 * stores a bundle once it has loaded, and the other methods look bundles up there.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DORNEMEX.Utility.AssetBundles
{
    // Bundles by name, loaded from Application.streamingAssetsPath; an empty name stands for no
    // bundle.
    public static class AssetBundleManager
    {
        static readonly Dictionary<string, AssetBundle> g_bundles = new Dictionary<string, AssetBundle>();

        public static IEnumerator LoadBundleAsync(string bundle_name)
        {
            // A name that is already loaded is not loaded again.
            if (string.IsNullOrEmpty(bundle_name) || g_bundles.ContainsKey(bundle_name))
            {
                yield break;
            }
            AssetBundleCreateRequest request = AssetBundle.LoadFromFileAsync(Path.Combine(Application.streamingAssetsPath, bundle_name));
            yield return request;
            // A failed load stores nothing, so a later call for that name tries again.
            if (request.assetBundle != null)
            {
                g_bundles[bundle_name] = request.assetBundle;
            }
        }

        public static bool UnloadBundle(string bundle_name)
        {
            AssetBundle bundle;
            if (!g_bundles.TryGetValue(bundle_name, out bundle))
            {
                return false;
            }
            // Unload(false) frees the bundle but keeps the assets already loaded from it.
            bundle.Unload(false);
            g_bundles.Remove(bundle_name);
            return true;
        }

        public static string[] GetAssetNamesFromBundle(string bundle_name)
        {
            AssetBundle bundle;
            if (!g_bundles.TryGetValue(bundle_name, out bundle))
            {
                // An unknown or unloaded name gives an empty array.
                return new string[0];
            }
            return bundle.GetAllAssetNames();
        }

        public static AssetBundleRequest GetAssetFromBundleAsync<T>(string bundle_name, string asset_name) where T : Object
        {
            // Unlike the other lookups, this indexes the dictionary directly, so a name that is
            // not loaded throws KeyNotFoundException.
            return g_bundles[bundle_name].LoadAssetAsync<T>(asset_name);
        }
    }
}
