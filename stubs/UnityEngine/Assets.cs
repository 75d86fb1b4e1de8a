// Stand-in for the Unity engine's asset bundles, resources and scenes. A bundle is read as a folder
// of PNG files: its asset names are the files' paths inside it, in lower case with '/', and a
// Sprite asset is the decoded file. A scene is made empty when it is loaded and filled by whoever
// listens to sceneLoaded, as a scene asset would be. Every operation is done when it returns.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public class AssetBundle : Object
    {
        string m_folder;

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest();
            if (Directory.Exists(path))
            {
                request.assetBundle = new AssetBundle { m_folder = path, name = Path.GetFileName(path) };
            }
            return request;
        }

        string asset_name(string file)
        {
            return Path.GetRelativePath(m_folder, file).Replace('\\', '/').ToLowerInvariant();
        }

        public string[] GetAllAssetNames()
        {
            return Directory.GetFiles(m_folder, "*.png", SearchOption.AllDirectories)
                .Select(asset_name)
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToArray();
        }

        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object
        {
            // A name that matches no PNG makes First throw here, whereas Unity completes the
            // request with a null asset.
            string file = Directory.GetFiles(m_folder, "*.png", SearchOption.AllDirectories).First(path => asset_name(path) == name);
            var texture = new Texture2D(0, 0, TextureFormat.RGBA32, false);
            texture.LoadImage(File.ReadAllBytes(file));
            texture.name = Path.GetFileNameWithoutExtension(file);
            Object asset = texture;
            if (typeof(T) == typeof(Sprite))
            {
                asset = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }
            return new AssetBundleRequest { asset = asset };
        }

        /// <summary>
        /// The argument is ignored here; Unity, when given true, also destroys objects already
        /// loaded from the bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            m_folder = null;
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Unloads nothing here; Unity frees the assets that nothing references.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            return new AsyncOperation();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Additive
    }

    public struct Scene
    {
        internal List<GameObject> m_roots;

        public string name { get; internal set; }

        public GameObject[] GetRootGameObjects()
        {
            return m_roots.ToArray();
        }
    }

    public static class SceneManager
    {
        static readonly Dictionary<string, Scene> g_scenes = new Dictionary<string, Scene>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var scene = new Scene { name = sceneName, m_roots = new List<GameObject>() };
            g_scenes[sceneName] = scene;
            if (sceneLoaded != null)
            {
                sceneLoaded(scene, mode);
            }
            return new AsyncOperation();
        }

        public static Scene GetSceneByName(string name)
        {
            Scene scene;
            g_scenes.TryGetValue(name, out scene);
            return scene;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            // Only forgets the scene here; Unity also destroys the scene's objects.
            g_scenes.Remove(sceneName);
            return new AsyncOperation();
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            scene.m_roots.Add(go);
        }
    }
}
