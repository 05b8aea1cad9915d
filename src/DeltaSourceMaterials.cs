/*
 * Rebuilds Unity materials from JSON records kept in a BodyShaders directory. Two JSON files are
 * parsed and indexed: shader records by id and material records by name. Each TryBuild checks the
 * manifest's verification flags, resolves textures from the caller's dictionary and loads the
 * shader from a hash-checked asset bundle. It then copies floats, colors, texture slots, keywords,
 * render queue, instancing, tags and disabled passes onto a new Material. Parsed data, the loaded
 * bundle and cached shaders are shared static state, refreshed when file write times change.
 * Failures return null, set LastFailure and log each distinct message once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FendaVel {
    /// <summary>Restores exact materials from the Body Shader source migration manifest.</summary>
    internal static class DeltaSourceMaterials {
        /// <summary>
        /// Full path of the BodyShaders directory; if Configure was never called, EnsureSources
        /// fills in a default beside the assembly.
        /// </summary>
        private static string directory;
        /// <summary>
        /// A null manifest means nothing is loaded yet, and forces EnsureSources to parse even when
        /// the write times match.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject manifest;
        /// <summary>
        /// The open bundle and the full path it was loaded from; ReleaseCollection resets both
        /// together.
        /// </summary>
        private static AssetBundle collection;
        private static string collectionPath;
        /// <summary>
        /// UTC last-write times recorded at the last read; any difference on a later call triggers
        /// a reload or a bundle release.
        /// </summary>
        private static DateTime manifestStamp;
        private static DateTime materialStamp;
        private static DateTime collectionStamp;
        private static readonly Dictionary<string, Newtonsoft.Json.Linq.JObject> materialSources = new Dictionary<string, Newtonsoft.Json.Linq.JObject>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Newtonsoft.Json.Linq.JObject> shaderSources = new Dictionary<string, Newtonsoft.Json.Linq.JObject>(StringComparer.Ordinal);
        /// <summary>
        /// Shaders loaded from the current bundle, keyed by shader id; cleared whenever the bundle
        /// is released, since they came from it.
        /// </summary>
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>(StringComparer.Ordinal);
        /// <summary>
        /// Failure texts already logged, so an identical failure warns once; Configure clears it
        /// only when the directory changes.
        /// </summary>
        private static readonly HashSet<string> reported = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Text of the latest failure; a successful build or a directory change resets it to null.
        /// </summary>
        internal static string LastFailure { get; private set; }

        /// <summary>Sets the directory that holds the extracted BodyShaders files.</summary>
        internal static void Configure(string assetsDirectory) {
            if (string.IsNullOrEmpty(assetsDirectory)) throw new ArgumentException("Delta asset directory is required.", "assetsDirectory");
            string candidate = Path.GetFullPath(Path.Combine(assetsDirectory, "BodyShaders"));
            // The same directory, compared case-insensitively, keeps all caches and the logged set
            // untouched.
            if (string.Equals(directory, candidate, StringComparison.OrdinalIgnoreCase)) return;
            // Dropping the bundle and parsed records makes the next TryBuild read everything from
            // the new directory.
            ReleaseCollection();
            directory = candidate;
            manifest = null;
            materialSources.Clear();
            shaderSources.Clear();
            reported.Clear();
            LastFailure = null;
        }

        /// <summary>Builds one exact supported source material.</summary>
        internal static Material TryBuild(string name, IDictionary<string, Texture2D> textures) {
            // Declared outside the try so the catch can destroy a half-built material.
            Material material = null;
            try {
                // Missing files or malformed JSON throw here and end up in the catch as a failure.
                EnsureSources();
                // Verified accepts only a JSON boolean true, so a string "true" or a missing field
                // fails.
                if (!Verified(manifest["runtimeLayoutValidated"]) || !Verified(manifest["nativeSupportedVerified"])) return Fail("Body Shader player collection has not passed runtimeLayoutValidated and nativeSupportedVerified.");
                if (RequiredArray(manifest, "failures").Count != 0) return Fail("Body Shader player collection still contains source migration failures.");
                Newtonsoft.Json.Linq.JObject source;
                if (string.IsNullOrEmpty(name) || !materialSources.TryGetValue(name, out source)) return Fail("No exact original material record for " + (name ?? "<null>") + ".");
                string shaderId = RequiredString(source, "shaderId");
                Newtonsoft.Json.Linq.JObject shaderSource;
                if (!shaderSources.TryGetValue(shaderId, out shaderSource) || !Verified(shaderSource["nativeSupportedVerified"])) return Fail("Material " + name + " requires an unverified source Shader ID " + shaderId + ".");
                string shaderName = RequiredString(shaderSource, "name");
                if (!string.Equals(shaderName, RequiredString(source, "shaderName"), StringComparison.Ordinal)) return Fail("Original material/Shader name mismatch for " + name + ".");
                Newtonsoft.Json.Linq.JArray textureFields = RequiredArray(source, "textures");
                List<Texture2D> resolvedTextures = new List<Texture2D>();
                // This first pass resolves every texture and checks every offset and scale before
                // any Material exists, so a missing texture returns without allocating one.
                for (int i = 0; i < textureFields.Count; i++) {
                    Newtonsoft.Json.Linq.JObject field = (Newtonsoft.Json.Linq.JObject)textureFields[i];
                    string textureId = RequiredString(field, "id");
                    Texture2D texture = null;
                    // An id of "0" skips the lookup and stores null, leaving that slot without a
                    // texture.
                    if (textureId != "0" && !TryResolveTexture(field, textures, out texture)) {
                        return Fail("Original material " + name + " is missing texture " + RequiredString(field, "property") + " (source ID " + textureId + ", source name " + Text(field["originalTextureName"] ?? field["name"]) + "). Supply that exact source ID or a preserved modelTextureFiles key.");
                    }
                    resolvedTextures.Add(texture);
                    RequiredVector(field["offset"], 2, name + " texture offset");
                    RequiredVector(field["scale"], 2, name + " texture scale");
                }
                // On failure LoadVerifiedShader has already called Fail, so only null is returned
                // here.
                Shader shader = LoadVerifiedShader(shaderId, shaderSource);
                if (!shader) return null;
                material = new Material(shader) { name = name };
                Newtonsoft.Json.Linq.JObject floats = RequiredObject(source, "floats");
                Newtonsoft.Json.Linq.JObject colors = RequiredObject(source, "colors");
                // Number rejects non-numeric and non-finite values; the throw reaches the catch,
                // which destroys the material.
                foreach (Newtonsoft.Json.Linq.JProperty property in floats.Properties()) material.SetFloat(property.Name, Number(property.Value));
                foreach (Newtonsoft.Json.Linq.JProperty property in colors.Properties()) {
                    float[] color = RequiredVector(property.Value, 4, name + " color " + property.Name);
                    material.SetColor(property.Name, new Color(color[0], color[1], color[2], color[3]));
                }
                // The same index i keeps resolvedTextures[i] aligned with textureFields[i] from
                // the first pass.
                for (int i = 0; i < textureFields.Count; i++) {
                    Newtonsoft.Json.Linq.JObject field = (Newtonsoft.Json.Linq.JObject)textureFields[i];
                    string property = RequiredString(field, "property");
                    float[] offset = RequiredVector(field["offset"], 2, property + " offset");
                    float[] scale = RequiredVector(field["scale"], 2, property + " scale");
                    material.SetTexture(property, resolvedTextures[i]);
                    material.SetTextureOffset(property, new Vector2(offset[0], offset[1]));
                    material.SetTextureScale(property, new Vector2(scale[0], scale[1]));
                }
                // Keywords come as one whitespace-separated string; "A  B\nC" gives A, B and C,
                // and an empty string gives no keywords.
                material.shaderKeywords = RequiredString(source, "keywords").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // Only an integer-typed token passes, so a value written as 2000.0 throws.
                material.renderQueue = RequiredInteger(source, "renderQueue");
                material.enableInstancing = RequiredBoolean(source, "enableInstancing");
                // Each entry must be a two-element array of strings, read as tag name then value.
                foreach (Newtonsoft.Json.Linq.JToken tagToken in RequiredArray(source, "stringTagMap")) {
                    Newtonsoft.Json.Linq.JArray tag = tagToken as Newtonsoft.Json.Linq.JArray;
                    if (tag == null || tag.Count != 2 || tag[0].Type != Newtonsoft.Json.Linq.JTokenType.String || tag[1].Type != Newtonsoft.Json.Linq.JTokenType.String) throw new InvalidDataException("Original material tag must be a string pair: " + name);
                    material.SetOverrideTag((string)tag[0], (string)tag[1]);
                }
                foreach (Newtonsoft.Json.Linq.JToken passToken in RequiredArray(source, "disabledShaderPasses")) {
                    if (passToken.Type != Newtonsoft.Json.Linq.JTokenType.String) throw new InvalidDataException("Invalid original disabled Shader pass: " + name);
                    material.SetShaderPassEnabled((string)passToken, false);
                }
                LastFailure = null;
                return material;
            }
            catch (Exception ex) {
                // Unity's implicit bool check is false for null or destroyed objects.
                if (material) Object.Destroy(material);
                return Fail("Original material " + (name ?? "<null>") + " could not be restored: " + ex.Message);
            }
        }

        /// <summary>
        /// Parses both files into local dictionaries first, so a parse error or a duplicate key
        /// (Dictionary.Add throws) leaves the previous state intact. Only then is shared state
        /// replaced. The bundle is released because the new manifest may name another file or hash.
        /// </summary>
        private static void EnsureSources() {
            if (string.IsNullOrEmpty(directory)) directory = Path.Combine(Path.GetDirectoryName(typeof(DeltaSourceMaterials).Assembly.Location), "Assets", "BodyShaders");
            string manifestPath = Path.Combine(directory, "player-shader-manifest.json");
            string materialsPath = Path.Combine(directory, "source-materials.json");
            if (!File.Exists(manifestPath) || !File.Exists(materialsPath)) throw new FileNotFoundException("Original BodyShaders/player-shader-manifest.json and source-materials.json are required.");
            DateTime nextManifestStamp = File.GetLastWriteTimeUtc(manifestPath);
            DateTime nextMaterialStamp = File.GetLastWriteTimeUtc(materialsPath);
            // When neither write time changed since the last load, the cached records stay.
            if (manifest != null && nextManifestStamp == manifestStamp && nextMaterialStamp == materialStamp) return;
            Newtonsoft.Json.Linq.JObject loadedManifest = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(manifestPath));
            Newtonsoft.Json.Linq.JObject loadedMaterials = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(materialsPath));
            var loadedShaders = new Dictionary<string, Newtonsoft.Json.Linq.JObject>(StringComparer.Ordinal);
            var loadedSources = new Dictionary<string, Newtonsoft.Json.Linq.JObject>(StringComparer.Ordinal);
            // An array entry that is not an object throws on the cast; a repeated shader id or
            // material name throws from Add.
            foreach (Newtonsoft.Json.Linq.JObject shader in RequiredArray(loadedManifest, "shaders")) loadedShaders.Add(RequiredString(shader, "id"), shader);
            foreach (Newtonsoft.Json.Linq.JObject material in RequiredArray(loadedMaterials, "materials")) loadedSources.Add(RequiredString(material, "name"), material);
            ReleaseCollection();
            materialSources.Clear();
            shaderSources.Clear();
            foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JObject> pair in loadedShaders) shaderSources.Add(pair.Key, pair.Value);
            foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JObject> pair in loadedSources) materialSources.Add(pair.Key, pair.Value);
            manifest = loadedManifest;
            manifestStamp = nextManifestStamp;
            materialStamp = nextMaterialStamp;
        }

        /// <summary>
        /// Returns a cached shader or loads it from the bundle; on every failure it calls Fail and
        /// returns null.
        /// </summary>
        private static Shader LoadVerifiedShader(string id, Newtonsoft.Json.Linq.JObject source) {
            string file = RequiredString(manifest, "collectionFile");
            // The name must be bare (Path.GetFileName returns it unchanged), so the bundle is
            // always taken from directory itself, and it must carry the required suffix.
            if (string.IsNullOrEmpty(file) || Path.GetFileName(file) != file || !file.EndsWith("-player-2021.bundle", StringComparison.Ordinal)) {
                Fail("Body Shader collectionFile must name the verified player-2021 bundle.");
                return null;
            }
            string path = Path.GetFullPath(Path.Combine(directory, file));
            if (!File.Exists(path)) {
                Fail("Verified Body Shader player collection is missing: " + file);
                return null;
            }
            DateTime nextCollectionStamp = File.GetLastWriteTimeUtc(path);
            // A different path or a rewritten file drops the bundle and, through
            // ReleaseCollection, every cached shader.
            if (collection && (collectionPath != path || collectionStamp != nextCollectionStamp)) ReleaseCollection();
            Shader shader;
            // A cached shader is reused only while Unity still considers it alive.
            if (shaders.TryGetValue(id, out shader) && shader) return shader;
            if (!collection) {
                string actualHash;
                // SHA-256 of the whole file as lowercase hex without dashes; the ordinal
                // comparison means the manifest hash must also be lowercase. The hash is checked
                // only when the bundle is opened, not on cache hits.
                using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(path)) actualHash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (!string.Equals(actualHash, RequiredString(manifest, "nativeProbeSha256"), StringComparison.Ordinal)) {
                    Fail("Body Shader player collection changed after native validation.");
                    return null;
                }
                // Path and stamp are stored even when loading fails; collection stays null, so the
                // next call hashes and loads again.
                collection = AssetBundle.LoadFromFile(path);
                collectionPath = path;
                collectionStamp = nextCollectionStamp;
                if (!collection) {
                    Fail("Unity could not load the verified Body Shader player collection: " + file);
                    return null;
                }
            }
            // The record's asset field names the bundle asset, and the loaded shader's name must
            // equal the record's name.
            shader = collection.LoadAsset<Shader>(RequiredString(source, "asset"));
            if (!shader || !shader.isSupported || shader.passCount < 1 || shader.name != RequiredString(source, "name")) {
                Fail("Verified source Shader " + id + " failed native loading, support, pass-count, or name checks.");
                return null;
            }
            shaders[id] = shader;
            return shader;
        }

        /// <summary>
        /// Tries the record's id first, then each modelTextureFiles string in order; the first live
        /// texture wins. A null dictionary always fails, and entries mapped to null or destroyed
        /// textures are skipped.
        /// </summary>
        private static bool TryResolveTexture(Newtonsoft.Json.Linq.JObject source, IDictionary<string, Texture2D> textures, out Texture2D texture) {
            texture = null;
            if (textures == null) return false;
            if (textures.TryGetValue(RequiredString(source, "id"), out texture) && texture) return true;
            Newtonsoft.Json.Linq.JArray files = source["modelTextureFiles"] as Newtonsoft.Json.Linq.JArray;
            if (files != null) {
                foreach (Newtonsoft.Json.Linq.JToken token in files) {
                    if (token.Type != Newtonsoft.Json.Linq.JTokenType.String) throw new InvalidDataException("Original texture file mapping must contain strings.");
                    if (textures.TryGetValue((string)token, out texture) && texture) return true;
                }
            }
            // A failed lookup can leave a dead object in texture, so it is cleared before
            // returning false.
            texture = null;
            return false;
        }

        private static void ReleaseCollection() {
            // Unload(false) closes the bundle while leaving loaded assets, such as shaders used by
            // existing materials, in place.
            if (collection) collection.Unload(false);
            collection = null;
            collectionPath = null;
            shaders.Clear();
        }

        /// <summary>
        /// Typed as Material so callers can write return Fail(...); LastFailure is always updated,
        /// but only the first occurrence of an exact text is logged.
        /// </summary>
        private static Material Fail(string reason) {
            LastFailure = reason;
            if (reported.Add(reason)) Debug.LogWarning("Delta source material: " + reason);
            return null;
        }

        /// <summary>
        /// Verified requires a JSON boolean true; Text turns a missing token into an empty string
        /// for messages.
        /// </summary>
        private static bool Verified(Newtonsoft.Json.Linq.JToken token) { return token != null && token.Type == Newtonsoft.Json.Linq.JTokenType.Boolean && (bool)token; }
        private static string Text(Newtonsoft.Json.Linq.JToken token) { return token == null ? "" : token.ToString(); }
        /// <summary>
        /// Each Required helper throws InvalidDataException on a missing or wrong-typed field,
        /// which TryBuild's catch turns into a failure.
        /// </summary>
        private static string RequiredString(Newtonsoft.Json.Linq.JObject source, string field) { Newtonsoft.Json.Linq.JToken token = source[field]; if (token == null || token.Type != Newtonsoft.Json.Linq.JTokenType.String) throw new InvalidDataException("Missing source string " + field); return (string)token; }
        private static Newtonsoft.Json.Linq.JArray RequiredArray(Newtonsoft.Json.Linq.JObject source, string field) { Newtonsoft.Json.Linq.JArray value = source[field] as Newtonsoft.Json.Linq.JArray; if (value == null) throw new InvalidDataException("Missing source array " + field); return value; }
        private static Newtonsoft.Json.Linq.JObject RequiredObject(Newtonsoft.Json.Linq.JObject source, string field) { Newtonsoft.Json.Linq.JObject value = source[field] as Newtonsoft.Json.Linq.JObject; if (value == null) throw new InvalidDataException("Missing source object " + field); return value; }
        private static int RequiredInteger(Newtonsoft.Json.Linq.JObject source, string field) { Newtonsoft.Json.Linq.JToken token = source[field]; if (token == null || token.Type != Newtonsoft.Json.Linq.JTokenType.Integer) throw new InvalidDataException("Missing source integer " + field); return (int)token; }
        private static bool RequiredBoolean(Newtonsoft.Json.Linq.JObject source, string field) { Newtonsoft.Json.Linq.JToken token = source[field]; if (token == null || token.Type != Newtonsoft.Json.Linq.JTokenType.Boolean) throw new InvalidDataException("Missing source boolean " + field); return (bool)token; }
        /// <summary>
        /// Both integer and float tokens are accepted, so 1 becomes 1f; NaN and infinity are
        /// rejected.
        /// </summary>
        private static float Number(Newtonsoft.Json.Linq.JToken token) { if (token == null || token.Type != Newtonsoft.Json.Linq.JTokenType.Float && token.Type != Newtonsoft.Json.Linq.JTokenType.Integer) throw new InvalidDataException("Invalid original material numeric value."); float value = (float)token; if (float.IsNaN(value) || float.IsInfinity(value)) throw new InvalidDataException("Non-finite original material numeric value."); return value; }
        /// <summary>
        /// Length must match exactly: offset [0.5, 1] passes with count 2, while a three-element
        /// color fails when count is 4.
        /// </summary>
        private static float[] RequiredVector(Newtonsoft.Json.Linq.JToken token, int count, string label) { Newtonsoft.Json.Linq.JArray values = token as Newtonsoft.Json.Linq.JArray; if (values == null || values.Count != count) throw new InvalidDataException("Invalid source " + label); float[] result = new float[count]; for (int i = 0; i < count; i++) result[i] = Number(values[i]); return result; }
    }
}
