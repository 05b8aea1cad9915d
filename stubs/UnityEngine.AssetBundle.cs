// Stand-in for the host engine's asset bundles. The stand-in bundle format is a JSON text file:
// {"assets":[{"name":"Hidden/Foo","type":"Shader","passCount":1,"isSupported":true,"properties":["_Color"]}, ...]}
// (Shader assets only). A missing or unreadable file loads as null, as in the engine.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace UnityEngine {
    public class AssetBundle : Object {
        readonly List<Object> assets = new List<Object>();

        /// <summary>
        /// Loading the same file twice gives a second bundle here, unlike Unity, which logs an
        /// error and returns null while the first bundle is still loaded.
        /// </summary>
        public static AssetBundle LoadFromFile(string path) {
            try {
                var bundle = new AssetBundle { name = Path.GetFileName(path) };
                foreach (JObject entry in (JArray)JObject.Parse(File.ReadAllText(path))["assets"]) {
                    if ((string)entry["type"] != "Shader") continue;
                    var props = entry["properties"] is JArray list ? list.ToObject<string[]>() : null;
                    bundle.assets.Add(new Shader((string)entry["name"], (int?)entry["passCount"] ?? 1, (bool?)entry["isSupported"] ?? true, props));
                }
                return bundle;
            } catch (Exception error) {
                Debug.LogError("Unable to read header from archive file: " + path + " (" + error.Message + ")");
                return null;
            }
        }

        public T LoadAsset<T>(string name) where T : Object {
            foreach (Object asset in assets)
                if (asset is T match && Matches(asset.name, name)) return match;
            return null;
        }

        public T[] LoadAllAssets<T>() where T : Object {
            var found = new List<T>();
            foreach (Object asset in assets) if (asset is T match) found.Add(match);
            return found.ToArray();
        }

        public void Unload(bool unloadAllLoadedObjects) {
            if (unloadAllLoadedObjects) foreach (Object asset in assets) Destroy(asset);
            assets.Clear();
            Destroy(this);
        }

        static bool Matches(string assetName, string request) {
            if (string.Equals(assetName, request, StringComparison.OrdinalIgnoreCase)) return true;
            string last = assetName.Substring(assetName.LastIndexOf('/') + 1);
            string wanted = Path.GetFileNameWithoutExtension(request);
            return string.Equals(last, wanted, StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFileNameWithoutExtension(last), wanted, StringComparison.OrdinalIgnoreCase);
        }
    }
}
