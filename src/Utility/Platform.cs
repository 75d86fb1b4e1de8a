/*
 * PlatformProxy holds one shared PlatformFeatures whose temporary storage is a
 * TemporaryCacheStorage, and Policy reports whether the player runs in batch mode.
 */
using System.IO;
using UnityEngine;

namespace DORNEMEX.Utility
{
    public interface IPlatformTemporaryStorage
    {
        string GetSubdir(string name);
    }

    public class PlatformFeatures
    {
        readonly IPlatformTemporaryStorage m_temporary_storage = new TemporaryCacheStorage();

        public IPlatformTemporaryStorage GetTemporaryStorage()
        {
            return m_temporary_storage;
        }
    }

    public static class PlatformProxy
    {
        public static readonly PlatformFeatures platformFeatures = new PlatformFeatures();
    }

    // Folders under Application.temporaryCachePath, made when first asked for.
    public class TemporaryCacheStorage : IPlatformTemporaryStorage
    {
        public string GetSubdir(string name)
        {
            string path = Path.Combine(Application.temporaryCachePath, name);
            // Creates any missing parent folders and does nothing when the folder already exists,
            // so repeated calls return the same path.
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static class Policy
    {
        public static bool IsHeadless()
        {
            return Application.isBatchMode;
        }
    }
}
