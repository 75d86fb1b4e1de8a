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
        static readonly Dictionary<string, AssetBundle> s_bundles = new Dictionary<string, AssetBundle>();

        public static IEnumerator LoadBundleAsync(string bundle_name)
        {
            if (string.IsNullOrEmpty(bundle_name) || s_bundles.ContainsKey(bundle_name))
            {
                yield break;
            }
            AssetBundleCreateRequest request = AssetBundle.LoadFromFileAsync(Path.Combine(Application.streamingAssetsPath, bundle_name));
            yield return request;
            if (request.assetBundle != null)
            {
                s_bundles[bundle_name] = request.assetBundle;
            }
        }

        public static bool UnloadBundle(string bundle_name)
        {
            AssetBundle bundle;
            if (!s_bundles.TryGetValue(bundle_name, out bundle))
            {
                return false;
            }
            bundle.Unload(false);
            s_bundles.Remove(bundle_name);
            return true;
        }

        public static string[] GetAssetNamesFromBundle(string bundle_name)
        {
            AssetBundle bundle;
            if (!s_bundles.TryGetValue(bundle_name, out bundle))
            {
                return new string[0];
            }
            return bundle.GetAllAssetNames();
        }

        public static AssetBundleRequest GetAssetFromBundleAsync<T>(string bundle_name, string asset_name) where T : Object
        {
            return s_bundles[bundle_name].LoadAssetAsync<T>(asset_name);
        }
    }
}
