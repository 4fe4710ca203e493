using System.Collections.Generic;
using System.IO;
using RoR2;
using UnityEngine;

namespace EvriNia.Modules
{
    // Asset bundles shipped beside the plug-in DLL, and the game's crosshairs.
    internal static class Asset
    {
        private static readonly Dictionary<string, AssetBundle> loadedBundles = new Dictionary<string, AssetBundle>();

        // Loaded once per name; a later call gets the same bundle.
        internal static AssetBundle LoadAssetBundle(string bundleName)
        {
            if (loadedBundles.TryGetValue(bundleName, out AssetBundle bundle)) return bundle;
            string path = Path.Combine(Path.GetDirectoryName(HenryPlugin.instance.Info.Location), bundleName);
            bundle = File.Exists(path) ? AssetBundle.LoadFromFile(path) : null;
            if (!bundle) Log.Error("[Rei] asset bundle not found at " + path);
            loadedBundles[bundleName] = bundle;
            return bundle;
        }

        internal static GameObject LoadCrosshair(string crosshairName)
        {
            return LegacyResourcesAPI.Load<GameObject>("Prefabs/Crosshair/" + crosshairName + "Crosshair");
        }
    }
}
