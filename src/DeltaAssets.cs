/*
 * Loads a character's model, animation alias map, controller action table, textures and materials
 * from JSON and PNG files in an Assets folder beside the assembly, and turns them into Unity
 * meshes, materials and a game object hierarchy. The property accessors, the lookups and both
 * builders call EnsureLoaded first. It parses and validates all data once, builds materials and
 * one mesh per submesh, and stores the model, aliases, meshes and materials only at its very end,
 * so a load that throws caches none of them and the next call tries again. BuildModel then creates
 * the node tree, renderers, child locator, optional hurt box, CharacterModel and skin from that
 * shared cache. SetupBody puts the result on a body prefab, BuildDisplay wraps it in a standalone
 * display object, and PlayAnimation forwards to the DeltaRig component attached during the build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace FendaVel
{
    /// <summary>
    /// Static cache shared by every caller; nothing here is per instance, so all built models reuse
    /// the same Mesh and Material objects.
    /// </summary>
    internal static class DeltaAssets
    {
        /// <summary>
        /// Also serves as the "already loaded" flag in EnsureLoaded, which is why it is assigned
        /// last there.
        /// </summary>
        private static DeltaModelDocument document;
        private static DeltaAnimationAliases aliases;
        /// <summary>
        /// Keyed by action key with ordinal comparison; filled during EnsureLoaded and never
        /// cleared, so a retried load overwrites entries by key.
        /// </summary>
        private static readonly Dictionary<string, DeltaActionData> actions = new Dictionary<string, DeltaActionData>(StringComparer.Ordinal);
        /// <summary>
        /// Sprites are created lazily per slot by GetSkillIcon and kept for the rest of the
        /// process.
        /// </summary>
        private static readonly Dictionary<string, Sprite> skillIcons = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        private static Texture2D portrait;
        /// <summary>
        /// Outer index matches the model document's mesh index, inner index the submesh; hidden
        /// meshes hold an empty inner array.
        /// </summary>
        private static Mesh[][] meshes;
        /// <summary>
        /// Parallel to meshes: materials[m][sub] is the material for meshes[m][sub].
        /// </summary>
        private static Material[][] materials;
        /// <summary>
        /// Absolute folder named "Assets" next to the loaded assembly; LoadTexture refuses any path
        /// that resolves outside it.
        /// </summary>
        private static string assetDirectory;

        internal static DeltaModelDocument Document { get { EnsureLoaded(); return document; } }
        internal static DeltaAnimationAliases Aliases { get { EnsureLoaded(); return aliases; } }
        public static Texture2D GetPortrait() { EnsureLoaded(); return portrait; }
        /// <summary>
        /// Throws instead of returning null, so a key absent from actions.json fails at the call
        /// site rather than later.
        /// </summary>
        internal static DeltaActionData Action(string key) { EnsureLoaded(); DeltaActionData action; if (!actions.TryGetValue(key, out action)) throw new InvalidDataException("Original controller action missing: " + key); return action; }
        internal static Sprite GetSkillIcon(string slot)
        {
            EnsureLoaded();
            Sprite existing;
            if (skillIcons.TryGetValue(slot, out existing)) return existing;
            // SECONDARY, SPECIAL and PASSIVE each pick their own numbered file, and any other slot
            // string falls through to "001".
            string iconNumber = slot == "SECONDARY" ? "003" : slot == "SPECIAL" ? "004" : slot == "PASSIVE" ? "005" : "001";
            // UTILITY is the only slot that uses a different file name pattern; the texture name
            // includes the slot so each slot gets a distinct texture.
            Texture2D texture = LoadTexture(slot == "UTILITY" ? "Icons/SleepDreamWeapon.png" : "Icons/Skill_Twins_BS_AF01_" + iconNumber + ".png", "DeltaSkill" + slot);
            // Uses the whole texture with a centred pivot.
            Sprite created = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
            // Cached so repeated calls for a slot return the same Sprite and the PNG is read only
            // once.
            skillIcons[slot] = created;
            return created;
        }

        private static void EnsureLoaded()
        {
            // A non-null document means a previous load finished completely, because document is
            // set only on the last step.
            if (document != null) return;
            assetDirectory = Path.Combine(Path.GetDirectoryName(typeof(DeltaAssets).Assembly.Location), "Assets");
            string modelPath = Path.Combine(assetDirectory, "model.json");
            string aliasPath = Path.Combine(assetDirectory, "aliases.json");
            // Only the model and alias files are checked up front; the other JSON files are read
            // directly and throw from the file API if absent.
            if (!File.Exists(modelPath) || !File.Exists(aliasPath)) throw new FileNotFoundException("Delta requires its real extracted Assets/model.json and Assets/aliases.json.");
            DeltaModelDocument doc = JsonConvert.DeserializeObject<DeltaModelDocument>(File.ReadAllText(modelPath));
            // Rejects any version other than 1, any coordinate label other than "Unity", and a
            // document with no nodes or no meshes.
            if (doc == null || doc.version != 1 || doc.coordinates != "Unity" || doc.nodes == null || doc.meshes == null || doc.meshes.Length == 0) throw new InvalidDataException("Unsupported or empty Delta model document.");
            DeltaAnimationAliases map = JsonConvert.DeserializeObject<DeltaAnimationAliases>(File.ReadAllText(aliasPath));
            if (map == null) throw new InvalidDataException("Delta animation aliases are missing.");
            // Aliases are validated against the model's clips before anything else is built, so a
            // bad alias map fails fast.
            ValidateAliases(doc, map);
            DeltaActionDocument actionDocument = JsonConvert.DeserializeObject<DeltaActionDocument>(File.ReadAllText(Path.Combine(assetDirectory, "actions.json")));
            if (actionDocument == null || actionDocument.version != 1 || actionDocument.actions == null) throw new InvalidDataException("Original BattleY controller actions are required.");
            foreach (DeltaActionData item in actionDocument.actions)
            {
                // Each action needs a positive duration and speed, and its clip must equal what
                // the alias map returns for the same key, keeping the two files consistent.
                if (item.rawDuration <= 0 || item.speed <= 0 || map.Get(item.key) != item.clip) throw new InvalidDataException("Invalid source controller action: " + item.key);
                actions[item.key] = item;
            }
            // The portrait is loaded without metadata, so it gets the default of mipmaps and sRGB
            // colour.
            portrait = LoadTexture("portrait.png", "FendaVelDeltaPortrait");
            Dictionary<string, Texture2D> sourceTextures = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
            string sourceMetadataPath = Path.Combine(assetDirectory, "BodyShaders", "source-materials.json");
            // When the metadata file is absent an empty materials list is used, so the lookup
            // below simply finds nothing and every texture loads with null metadata.
            JObject sourceMetadata = File.Exists(sourceMetadataPath) ? JObject.Parse(File.ReadAllText(sourceMetadataPath)) : new JObject(new JProperty("materials", new JArray()));
            foreach (DeltaTextureData data in doc.textures ?? new DeltaTextureData[0])
            {
                JObject metadata = null;
                // Scans every texture entry of every material with no early exit, so if several
                // entries list the same file the last one found supplies the metadata.
                foreach (JObject material in sourceMetadata["materials"])
                    foreach (JObject texture in material["textures"])
                    {
                        JToken files = texture["modelTextureFiles"];
                        if (files == null) files = new JArray();
                        foreach (JToken value in files)
                            if ((string)value == data.file) metadata = texture;
                    }
                Texture2D loaded = LoadTexture(data.file, data.name, metadata);
                // Registered under both its name and its file path, so material textures can be
                // matched by either key later.
                sourceTextures[data.name] = loaded;
                sourceTextures[data.file] = loaded;
            }
            // Must run before TryBuild is called further down, since it receives the asset
            // directory here.
            DeltaSourceMaterials.Configure(assetDirectory);
            // Adds textures keyed by source id into the same dictionary, after the model textures
            // so the fallback lookup there can find model files by name.
            LoadOriginalMaterialTextures(sourceTextures);
            // Blocks until the shader is loaded, because every fallback material below is created
            // from it.
            Shader hgStandard = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
            if (!hgStandard) throw new InvalidDataException("Current game HGStandard shader unavailable.");
            // Sized to the material list so indices match the document; entries for unreferenced
            // materials stay null.
            Material[] materialsByIndex = new Material[(doc.materials ?? new DeltaMaterialData[0]).Length];
            Dictionary<string, int> materialLookup = new Dictionary<string, int>(StringComparer.Ordinal);
            HashSet<string> referenced = new HashSet<string>(StringComparer.Ordinal);
            // First pass collects the names of materials actually used by visible meshes, so only
            // those are built.
            foreach (DeltaMeshData source in doc.meshes)
                if (!IsHiddenMesh(source.name, map))
                    foreach (DeltaSubmeshData submesh in source.submeshes ?? new DeltaSubmeshData[0])
                    {
                        object raw = submesh.material;
                        // A submesh may name its material by string or by index; JSON integers can
                        // arrive as long, hence both checks.
                        if (raw is string) referenced.Add((string)raw);
                        else if (raw is int || raw is long)
                        {
                            int reference = Convert.ToInt32(raw);
                            // Out-of-range indices are ignored here; the mesh loop below rejects
                            // them with an exception.
                            if (reference >= 0 && reference < doc.materials.Length) referenced.Add(doc.materials[reference].name);
                        }
                    }
            for (int materialIndex = 0; materialIndex < materialsByIndex.Length; materialIndex++)
            {
                DeltaMaterialData data = doc.materials[materialIndex];
                // The name-to-index map includes every material, referenced or not, because
                // submeshes resolve by name later.
                materialLookup[data.name] = materialIndex;
                if (!referenced.Contains(data.name)) continue;
                // A material built from source data takes priority; the HGStandard fallback below
                // is made only when TryBuild returns nothing.
                Material sourceMaterial = DeltaSourceMaterials.TryBuild(data.name, sourceTextures);
                if (sourceMaterial) { materialsByIndex[materialIndex] = sourceMaterial; continue; }
                Material material = new Material(hgStandard);
                material.name = "Delta_" + data.name;
                // Diffuse colour needs four components (RGBA); anything shorter or absent gives
                // white.
                material.SetColor("_Color", data.diffuse != null && data.diffuse.Length >= 4 ? new Color(data.diffuse[0], data.diffuse[1], data.diffuse[2], data.diffuse[3]) : Color.white);
                material.SetFloat("_Smoothness", 0); material.SetFloat("_SpecularStrength", 0); material.SetFloat("_NormalStrength", 0);
                // Turns off smoothness, specular, normal strength and emission, disables culling
                // so both faces draw, and turns dithering on.
                material.SetFloat("_EmPower", 0); material.SetFloat("_Cull", 0); material.SetFloat("_DitherOn", 1); material.EnableKeyword("DITHER");
                DeltaMaterialTexture chosen = null;
                // First choice is a texture with dest 0 whose name is loaded.
                foreach (DeltaMaterialTexture texture in data.textures ?? new DeltaMaterialTexture[0]) if (texture.dest == 0 && sourceTextures.ContainsKey(texture.name)) { chosen = texture; break; }
                // Fallback picks the first loaded texture whose name contains "_D", "diffuse" or
                // "color", case-insensitively, so a name like "Body_Color" qualifies.
                if (chosen == null)
                    foreach (DeltaMaterialTexture texture in data.textures ?? new DeltaMaterialTexture[0])
                        if (sourceTextures.ContainsKey(texture.name) && (texture.name.IndexOf("_D", StringComparison.OrdinalIgnoreCase) >= 0 || texture.name.IndexOf("diffuse", StringComparison.OrdinalIgnoreCase) >= 0 || texture.name.IndexOf("color", StringComparison.OrdinalIgnoreCase) >= 0)) { chosen = texture; break; }
                // A referenced material with no usable colour texture stops the whole load.
                if (chosen == null) throw new InvalidDataException("No extracted color texture for material " + data.name);
                material.SetTexture("_MainTex", sourceTextures[chosen.name]);
                // Missing offset defaults to zero and missing scale to one, via V2's fallback.
                material.SetTextureOffset("_MainTex", V2(chosen.offset, Vector2.zero));
                material.SetTextureScale("_MainTex", V2(chosen.scale, Vector2.one));
                // Every matching override is applied in order, so a later entry for the same
                // material wins for scale and offset; cutout, once enabled, stays on.
                foreach (DeltaMaterialOverride materialOverride in map.materialOverrides ?? new DeltaMaterialOverride[0])
                {
                    if (materialOverride.material != data.name) continue;
                    if (materialOverride.scale != null) material.SetTextureScale("_MainTex", V2(materialOverride.scale, Vector2.one));
                    if (materialOverride.offset != null) material.SetTextureOffset("_MainTex", V2(materialOverride.offset, Vector2.zero));
                    if (materialOverride.cutout) { material.SetFloat("_EnableCutout", 1); material.EnableKeyword("CUTOUT"); }
                }
                materialsByIndex[materialIndex] = material;
            }
            // Jagged arrays parallel to doc.meshes, so BuildModel can index them by mesh number.
            Mesh[][] builtMeshes = new Mesh[doc.meshes.Length][];
            Material[][] builtMaterials = new Material[doc.meshes.Length][];
            // The vertex-channel file is indexed by the same mesh number as the model document.
            JObject channels = JObject.Parse(File.ReadAllText(Path.Combine(assetDirectory, "body-vertex-channels.json")));
            if ((int)channels["version"] != 1 || (string)channels["coordinates"] != "Unity") throw new InvalidDataException("Invalid original vertex-channel mapping.");
            for (int m = 0; m < doc.meshes.Length; m++)
            {
                DeltaMeshData source = doc.meshes[m];
                // Hidden meshes get empty arrays so later loops over meshes[m] do nothing, and no
                // vertex-channel entry is read for them.
                if (IsHiddenMesh(source.name, map)) { builtMeshes[m] = new Mesh[0]; builtMaterials[m] = new Material[0]; continue; }
                // Positions are flat x,y,z triples, so their count must be a multiple of 3, and
                // the mesh's node index must exist.
                if (source.node < 0 || source.node >= doc.nodes.Length || source.positions == null || source.positions.Length % 3 != 0 || source.submeshes == null)
                    throw new InvalidDataException("Invalid extracted mesh " + source.name);
                builtMeshes[m] = new Mesh[source.submeshes.Length];
                builtMaterials[m] = new Material[source.submeshes.Length];
                // Each submesh becomes its own Mesh holding the full vertex set of the source mesh
                // and only that submesh's triangles, so one renderer can draw one material.
                for (int sub = 0; sub < source.submeshes.Length; sub++)
                {
                    DeltaSubmeshData part = source.submeshes[sub];
                    int materialIndex;
                    object materialRef = part.material;
                    // String references resolve through the name map, numeric ones are taken as
                    // direct indices, and any other JSON type is rejected.
                    if (materialRef is string) { if (!materialLookup.TryGetValue((string)materialRef, out materialIndex)) throw new InvalidDataException("Unresolved original material " + materialRef + " on " + source.name); }
                    else if (materialRef is long || materialRef is int) materialIndex = Convert.ToInt32(materialRef);
                    else throw new InvalidDataException("Unresolved material reference on " + source.name);
                    if (materialIndex < 0 || materialIndex >= materialsByIndex.Length) throw new InvalidDataException("Unresolved material on " + source.name);
                    Mesh mesh = new Mesh();
                    mesh.name = "Delta_" + source.name + "_" + sub;
                    // With more than 65535 vertices, 16-bit indices cannot address them all, so
                    // 32-bit indices are chosen before any data is assigned.
                    if (source.positions.Length / 3 > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    mesh.vertices = Vectors3(source.positions);
                    // Normals, UVs and tangents are applied only when their lengths match the
                    // vertex count (3, 2 and 4 floats per vertex); otherwise the channel is
                    // skipped.
                    if (source.normals != null && source.normals.Length == source.positions.Length) mesh.normals = Vectors3(source.normals);
                    if (source.uvs != null && source.uvs.Length == source.positions.Length / 3 * 2) mesh.uv = Vectors2(source.uvs);
                    if (source.tangents != null && source.tangents.Length == source.positions.Length / 3 * 4) mesh.tangents = Vectors4(source.tangents);
                    // Must follow the vertex assignment because it compares its stored vertex
                    // count against mesh.vertexCount.
                    ApplyOriginalVertexChannels(mesh, (JObject)channels["meshes"][m], m, source.name);
                    // Triangles are assigned after vertices because Unity checks that indices fall
                    // within the current vertex count.
                    mesh.triangles = part.indices;
                    if (source.bones != null && source.bones.Length > 0)
                    {
                        int vertexCount = source.positions.Length / 3;
                        // Skinned meshes need exactly four weights and four bone indices per
                        // vertex and one bind pose per bone.
                        if (source.weights == null || source.weights.Length != vertexCount * 4 || source.boneIndices == null || source.boneIndices.Length != vertexCount * 4 || source.bindposes == null || source.bindposes.Length != source.bones.Length)
                            throw new InvalidDataException("Incomplete skin weights on " + source.name);
                        BoneWeight[] weights = new BoneWeight[vertexCount];
                        for (int v = 0; v < vertexCount; v++)
                        {
                            int o = v * 4;
                            float sum = 0;
                            for (int i = 0; i < 4; i++)
                            {
                                int bone = source.boneIndices[o + i];
                                float weight = source.weights[o + i];
                                // A bone index is checked only when its weight is positive;
                                // zero-weight slots may hold any value and are replaced by 0
                                // below.
                                if (weight > 0 && (bone < 0 || bone >= source.bones.Length)) throw new InvalidDataException("Invalid skin bone index on " + source.name);
                                sum += weight;
                            }
                            // A vertex whose four weights sum to almost nothing cannot be
                            // normalised and is rejected.
                            if (sum < 0.00001f) throw new InvalidDataException("Unweighted vertex on " + source.name);
                            // Weights are divided by their sum so they add up to 1; for example
                            // 0.5, 0.3, 0, 0 sum to 0.8 and become 0.625, 0.375, 0, 0.
                            weights[v] = new BoneWeight
                            {
                                boneIndex0 = source.weights[o] > 0 ? source.boneIndices[o] : 0,
                                boneIndex1 = source.weights[o + 1] > 0 ? source.boneIndices[o + 1] : 0,
                                boneIndex2 = source.weights[o + 2] > 0 ? source.boneIndices[o + 2] : 0,
                                boneIndex3 = source.weights[o + 3] > 0 ? source.boneIndices[o + 3] : 0,
                                weight0 = source.weights[o] / sum,
                                weight1 = source.weights[o + 1] / sum,
                                weight2 = source.weights[o + 2] / sum,
                                weight3 = source.weights[o + 3] / sum
                            };
                        }
                        Matrix4x4[] binds = new Matrix4x4[source.bindposes.Length];
                        for (int i = 0; i < binds.Length; i++)
                        {
                            if (source.bindposes[i] == null || source.bindposes[i].Length != 16) throw new InvalidDataException("Invalid bind pose on " + source.name);
                            // In Unity's column-major indexer, elements 3, 7, 11 and 15 form the
                            // bottom row, which must be 0, 0, 0, 1 for an affine matrix.
                            if (Math.Abs(source.bindposes[i][3]) > .001f || Math.Abs(source.bindposes[i][7]) > .001f || Math.Abs(source.bindposes[i][11]) > .001f || Math.Abs(source.bindposes[i][15] - 1) > .001f)
                                throw new InvalidDataException("Bind poses must be original Unity affine column-major matrices: " + source.name);
                            Matrix4x4 matrix = new Matrix4x4();
                            // Copies the sixteen values straight through Matrix4x4's column-major
                            // indexer, with no transposing.
                            for (int j = 0; j < 16; j++) matrix[j] = source.bindposes[i][j];
                            binds[i] = matrix;
                        }
                        mesh.boneWeights = weights;
                        mesh.bindposes = binds;
                    }
                    // Blend shapes are added after vertices are set, since AddMorphs sizes its
                    // delta arrays from mesh.vertexCount.
                    AddMorphs(mesh, source, doc.morphs);
                    // Normals are recomputed only when none were supplied, after the triangles
                    // exist; bounds are always recomputed last so they cover the final data.
                    if (source.normals == null || source.normals.Length != source.positions.Length) mesh.RecalculateNormals();
                    mesh.RecalculateBounds();
                    builtMeshes[m][sub] = mesh;
                    builtMaterials[m][sub] = materialsByIndex[materialIndex];
                }
            }
            // Publishing these fields together is what marks the load finished; everything above
            // this line can throw without leaving a partial cache in them.
            document = doc; aliases = map; meshes = builtMeshes; materials = builtMaterials;
            CorePlugin.LogInfo("Real Delta assets loaded: " + doc.nodes.Length + " nodes, " + doc.meshes.Length + " meshes, " + doc.animations.Length + " source clips.");
        }

        private static void LoadOriginalMaterialTextures(Dictionary<string, Texture2D> textures)
        {
            // The same metadata file read in EnsureLoaded; without it no extra textures are added.
            string materialPath = Path.Combine(assetDirectory, "BodyShaders", "source-materials.json");
            if (!File.Exists(materialPath)) return;
            JObject materialSource = JObject.Parse(File.ReadAllText(materialPath));
            JToken sourceTextureFiles = materialSource["sourceTextureFiles"];
            if (sourceTextureFiles == null) sourceTextureFiles = new JArray();
            // Each source texture file is stored under its id, loaded with its own entry as
            // metadata for mip count, colour space and sampler settings.
            foreach (JObject sourceTexture in sourceTextureFiles)
                textures[(string)sourceTexture["id"]] = LoadTexture("BodyShaders/" + (string)sourceTexture["file"], (string)sourceTexture["name"], sourceTexture);
            // Unlike the metadata file, the effects file is read without an existence check.
            JObject effectMap = JObject.Parse(File.ReadAllText(Path.Combine(assetDirectory, "Effects", "effects.json")));
            foreach (JObject material in materialSource["materials"])
                foreach (JObject texture in material["textures"])
                {
                    string id = (string)texture["id"];
                    // Id "0" and ids already filled are skipped, so the first texture stored for
                    // an id is kept.
                    if (id == "0" || textures.ContainsKey(id)) continue;
                    Texture2D replacement = null;
                    JToken required = texture["modelTextureFiles"];
                    if (required == null) required = new JArray();
                    // First tries to reuse an already loaded model texture listed by file name;
                    // the first one found wins.
                    foreach (JToken name in required)
                        if (textures.TryGetValue((string)name, out replacement)) break;
                    // Falls back to the effects map, loading the first effect texture with the
                    // same id.
                    if (!replacement)
                        foreach (JObject effect in effectMap["textures"])
                            if ((string)effect["id"] == id) { replacement = LoadTexture("Effects/" + (string)effect["file"], (string)effect["name"], effect); break; }
                    // Ids matched by neither route are left out, so later lookups by that id will
                    // not find a texture.
                    if (replacement) textures[id] = replacement;
                }
        }

        private static void ApplyOriginalVertexChannels(Mesh mesh, JObject source, int index, string name)
        {
            // The entry must name the same mesh index, the same mesh name and the same vertex
            // count, which guards against the two files drifting out of step.
            if ((int)source["modelMeshIndex"] != index || (string)source["modelMeshName"] != name || (int)source["vertexCount"] != mesh.vertexCount)
                throw new InvalidDataException("Original vertex-channel identity mismatch: " + name);
            foreach (JObject channel in (JArray)source["uvChannels"])
            {
                int dimension = (int)channel["dimension"];
                // Dimension 0 marks an empty channel and is skipped rather than rejected.
                if (dimension == 0) continue;
                JArray values = (JArray)channel["values"];
                // Values are packed per vertex, dimension floats each; for 500 vertices with
                // dimension 2 the array must hold exactly 1000 values.
                if (dimension < 1 || dimension > 4 || values.Count != mesh.vertexCount * dimension) throw new InvalidDataException("Invalid original UV channel: " + name);
                List<Vector4> list = new List<Vector4>(mesh.vertexCount);
                for (int i = 0; i < mesh.vertexCount; i++)
                {
                    Vector4 value = Vector4.zero;
                    // Unused components stay zero, so a 2D channel is stored as (u, v, 0, 0).
                    for (int comp = 0; comp < dimension; comp++) value[comp] = (float)values[i * dimension + comp];
                    list.Add(value);
                }
                mesh.SetUVs((int)channel["channel"], list);
            }
            // Vertex colours are applied only for four-component RGBA data; any other dimension
            // leaves the mesh without colours.
            if ((int)source["colorDimension"] == 4)
            {
                JArray values = (JArray)source["colors"];
                if (values.Count != mesh.vertexCount * 4) throw new InvalidDataException("Invalid original vertex colors: " + name);
                Color[] colors = new Color[mesh.vertexCount];
                for (int i = 0; i < colors.Length; i++) colors[i] = new Color((float)values[i * 4], (float)values[i * 4 + 1], (float)values[i * 4 + 2], (float)values[i * 4 + 3]);
                mesh.colors = colors;
            }
        }

        private static void ValidateAliases(DeltaModelDocument model, DeltaAnimationAliases map)
        {
            HashSet<string> clips = new HashSet<string>(StringComparer.Ordinal);
            // Only clips with at least one track and a positive duration count as playable.
            foreach (DeltaAnimationData animation in model.animations ?? new DeltaAnimationData[0])
                if (animation.tracks != null && animation.tracks.Length > 0 && animation.duration > 0) clips.Add(animation.name);
            // Every key in this list must map to a non-empty, playable clip, or loading fails.
            string[] required = { "idle", "run", "attack1", "attack2", "attack3", "attack4", "attack5", "attack6", "frenzy1", "frenzy2", "frenzy3", "charge", "chargeRelease", "dodge", "dodgeBackward", "parryStart", "parry", "counter" };
            foreach (string key in required)
            {
                string clip = map.Get(key);
                if (string.IsNullOrEmpty(clip) || !clips.Contains(clip)) throw new InvalidDataException("Real source animation missing: " + key + " -> " + clip);
            }
            // Stance keys are optional: an empty mapping is allowed, but a non-empty one must name
            // a playable clip.
            string[] stanceKeys = { "frenzyIdle", "frenzyRun" };
            foreach (string key in stanceKeys)
            {
                string clip = map.Get(key);
                if (!string.IsNullOrEmpty(clip) && !clips.Contains(clip)) throw new InvalidDataException("Original frenzy stance clip missing: " + key + " -> " + clip);
            }
        }

        private static Texture2D LoadTexture(string relative, string name)
        {
            return LoadTexture(relative, name, null);
        }

        private static Texture2D LoadTexture(string relative, string name, JObject metadata)
        {
            // The relative path is resolved to a full path first, so segments such as ".." are
            // collapsed before the containment check.
            string path = Path.GetFullPath(Path.Combine(assetDirectory, relative));
            // Requires the resolved path to start with the asset folder plus a separator, so a
            // path resolving outside the folder is refused.
            if (!path.StartsWith(Path.GetFullPath(assetDirectory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Asset texture path escapes Assets.");
            if (!File.Exists(path)) throw new FileNotFoundException("Extracted texture missing", path);
            // Without metadata the texture gets mipmaps; with metadata it uses sourceMipCount,
            // then mipCount, then 1, and mipmaps are on only when that count exceeds 1.
            int mipCount = metadata == null ? 2 : (int?)(metadata["sourceMipCount"] ?? metadata["mipCount"]) ?? 1;
            // A colorSpace value of 0 creates a linear texture; any other value or no metadata
            // gives sRGB.
            bool linear = metadata != null && (int?)metadata["colorSpace"] == 0;
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's own
            // dimensions.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipCount > 1, linear);
            texture.name = name;
            // The false argument keeps the pixel data readable after upload.
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), false)) throw new InvalidDataException("Invalid PNG texture: " + relative);
            // These sampler defaults apply unless the metadata's settings object overrides them
            // below.
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 4;
            JObject settings = metadata == null ? null : metadata["settings"] as JObject;
            if (settings != null)
            {
                // The stored integers are cast directly to Unity's enums, so they must use the
                // same numbering as those enums.
                texture.wrapModeU = (TextureWrapMode)(int)settings["m_WrapU"];
                texture.wrapModeV = (TextureWrapMode)(int)settings["m_WrapV"];
                texture.wrapModeW = (TextureWrapMode)(int)settings["m_WrapW"];
                texture.filterMode = (FilterMode)(int)settings["m_FilterMode"];
                texture.anisoLevel = (int)settings["m_Aniso"];
                texture.mipMapBias = (float)settings["m_MipBias"];
            }
            return texture;
        }

        private static void AddMorphs(Mesh mesh, DeltaMeshData data, DeltaMorphData[] morphs)
        {
            foreach (DeltaMorphData morph in morphs ?? new DeltaMorphData[0])
            {
                // A morph applies only to the mesh that shares both its node and its path.
                if (morph.node != data.node || morph.path != data.path) continue;
                foreach (DeltaMorphChannel channel in morph.channels ?? new DeltaMorphChannel[0])
                    foreach (DeltaMorphFrame frame in channel.frames ?? new DeltaMorphFrame[0])
                    {
                        // Fresh full-length arrays per frame; vertices the frame does not list
                        // keep a zero delta.
                        Vector3[] dp = new Vector3[mesh.vertexCount], dn = new Vector3[mesh.vertexCount], dt = new Vector3[mesh.vertexCount];
                        foreach (DeltaMorphVertex vertex in frame.vertices ?? new DeltaMorphVertex[0])
                        {
                            if (vertex.index < 0 || vertex.index >= mesh.vertexCount) throw new InvalidDataException("Invalid morph vertex index.");
                            // Morph positions are absolute, so the delta is the morph position
                            // minus the base position; normals and tangents are used as given.
                            dp[vertex.index] = V3(vertex.position, Vector3.zero) - new Vector3(data.positions[vertex.index * 3], data.positions[vertex.index * 3 + 1], data.positions[vertex.index * 3 + 2]);
                            dn[vertex.index] = V3(vertex.normal, Vector3.zero);
                            dt[vertex.index] = V3(vertex.tangent, Vector3.zero);
                        }
                        // Frames are added in document order under the channel name, each at its
                        // own weight.
                        mesh.AddBlendShapeFrame(channel.name, frame.weight, dp, dn, dt);
                    }
            }
        }

        public static void SetupBody(GameObject bodyObject)
        {
            EnsureLoaded();
            ModelLocator locator = bodyObject.GetComponent<ModelLocator>();
            // The body prefab must already have a model transform, because the new model takes
            // over its parent and placement.
            if (!locator || !locator.modelTransform) throw new InvalidOperationException("Body movement prefab has no model locator.");
            Transform old = locator.modelTransform;
            Transform parent = old.parent;
            CharacterModel oldModel = old.GetComponent<CharacterModel>();
            // The new model is created under the old model's parent, with the old CharacterModel
            // passed in so its material fields can be copied.
            GameObject model = BuildModel(parent, oldModel, bodyObject.GetComponent<CharacterBody>());
            model.transform.localPosition = old.localPosition;
            model.transform.localRotation = old.localRotation;
            // Scale is reset to one because NormaliseVisual already scales the inner rig, and
            // scale compensation is switched off below.
            model.transform.localScale = Vector3.one;
            locator.modelTransform = model.transform;
            // The locator drops any animator, since animation is driven by DeltaRig instead.
            locator.forcedAnimatorAtStart = null; locator.SetAnimator(null);
            locator.modelVisibility = model.GetComponent<CharacterModel>().visibilityChecker;
            locator.compensateForInitialScale = false;
            locator.desiredModelScale = 1f;
            CharacterDirection direction = bodyObject.GetComponent<CharacterDirection>();
            if (direction)
            {
                // Direction is retargeted to the new model, with animator and root-motion links
                // cleared so nothing reads from the old rig.
                direction.targetTransform = model.transform; direction.modelAnimator = null; direction.rootMotionAccumulator = null;
                direction.driveFromRootRotation = false; direction.overrideAnimatorForwardTransform = null;
            }
            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            // The "Chest" anchor is always registered by BuildModel, so this lookup has a
            // transform to return.
            Transform chest = model.GetComponent<ChildLocator>().FindChild("Chest");
            body.overrideCoreTransform = chest; body.aimOriginTransform = chest;
            CameraTargetParams cameraParams = bodyObject.GetComponent<CameraTargetParams>();
            // A camera pivot on or under the old model is moved to the chest before the old model
            // is destroyed, so it never points at a destroyed transform.
            if (cameraParams && cameraParams.cameraPivotTransform && (cameraParams.cameraPivotTransform == old || cameraParams.cameraPivotTransform.IsChildOf(old))) cameraParams.cameraPivotTransform = chest;
            // DestroyImmediate removes the old model at once, even inside prefab setup where a
            // deferred Destroy would not run in time.
            UnityEngine.Object.DestroyImmediate(old.gameObject);
            // Activating last means components added during BuildModel run their Awake only after
            // every field has been set.
            model.SetActive(true);
        }

        public static GameObject BuildDisplay(GameObject originalDisplay)
        {
            EnsureLoaded();
            GameObject root = new GameObject("FendaVelDeltaDisplay");
            // Kept inactive while building so nothing on the display runs before the model is
            // complete.
            root.SetActive(false);
            CharacterModel original = originalDisplay.GetComponentInChildren<CharacterModel>(true);
            // A null body makes BuildModel skip the hurt box and leave CharacterModel.body null.
            GameObject model = BuildModel(root.transform, original, null);
            model.SetActive(true);
            root.SetActive(true);
            return root;
        }
        public static void PlayAnimation(GameObject body, string key, float speed) { PlayAnimation(body, key, speed, 0); }
        /// <summary>
        /// desiredDuration is passed through to DeltaRig unchanged; the shorter overload passes 0.
        /// </summary>
        public static void PlayAnimation(GameObject body, string key, float speed, float desiredDuration)
        {
            ModelLocator locator = body.GetComponent<ModelLocator>();
            // Looks on the locator's model transform first and falls back to a child search; with
            // no rig found the call does nothing.
            DeltaRig rig = locator && locator.modelTransform ? locator.modelTransform.GetComponent<DeltaRig>() : body.GetComponentInChildren<DeltaRig>();
            if (rig) rig.Play(key, speed, desiredDuration);
        }

        private static GameObject BuildModel(Transform parent, CharacterModel original, CharacterBody body)
        {
            GameObject root = new GameObject("mdlFendaVelDelta");
            // Starts inactive so components added below do not Awake until the caller activates
            // the model.
            root.SetActive(false);
            root.transform.SetParent(parent, false);
            GameObject source = new GameObject("SourceRig");
            source.transform.SetParent(root.transform, false);
            Transform[] nodes = new Transform[document.nodes.Length];
            for (int i = 0; i < nodes.Length; i++)
            {
                DeltaNodeData data = document.nodes[i];
                // Each parent index must be smaller than the node's own index (or -1 for the
                // root), so the parent transform already exists when the child is created.
                if (data.parent >= i || data.parent < -1) throw new InvalidDataException("Model nodes must use preorder parents.");
                GameObject obj = new GameObject(data.name);
                nodes[i] = obj.transform;
                obj.transform.SetParent(data.parent < 0 ? source.transform : nodes[data.parent], false);
                obj.transform.localPosition = V3(data.position, Vector3.zero);
                obj.transform.localRotation = Q4(data.rotation);
                obj.transform.localScale = V3(data.scale, Vector3.one);
            }
            List<CharacterModel.RendererInfo> infos = new List<CharacterModel.RendererInfo>();
            List<Renderer> renderers = new List<Renderer>();
            List<SkinDefParams.GameObjectActivation> resourceSkinActivations = new List<SkinDefParams.GameObjectActivation>();
            for (int m = 0; m < document.meshes.Length; m++)
            {
                DeltaMeshData data = document.meshes[m];
                // Hidden meshes get no game objects at all.
                if (IsHiddenMesh(data.name, aliases)) continue;
                bool initiallyInactive = IsInitiallyInactiveMesh(data.name, aliases);
                for (int sub = 0; sub < meshes[m].Length; sub++)
                {
                    GameObject part = new GameObject(data.name + "_Part" + sub);
                    // Each part is parented to its mesh's node, so unskinned parts follow that
                    // node directly.
                    part.transform.SetParent(nodes[data.node], false);
                    Renderer renderer;
                    if (data.bones != null && data.bones.Length > 0)
                    {
                        SkinnedMeshRenderer skinned = part.AddComponent<SkinnedMeshRenderer>();
                        skinned.sharedMesh = meshes[m][sub];
                        Transform[] bindNodes = new Transform[data.bones.Length];
                        for (int b = 0; b < bindNodes.Length; b++)
                        {
                            if (data.bones[b] < 0 || data.bones[b] >= nodes.Length) throw new InvalidDataException("Unresolved source bone: " + data.name);
                            bindNodes[b] = nodes[data.bones[b]];
                        }
                        skinned.bones = bindNodes;
                        // The node named "Bip001" is the root bone when present; otherwise the
                        // mesh's first bone is used.
                        skinned.rootBone = FindNode(nodes, "Bip001") ?? bindNodes[0];
                        skinned.updateWhenOffscreen = true;
                        skinned.quality = SkinQuality.Bone4;
                        // Bounds are centred on the mesh and sized to at least 5 units or twice
                        // the mesh's diagonal, whichever is larger: a diagonal of 1.5 gives 5, a
                        // diagonal of 4 gives 8.
                        skinned.localBounds = new Bounds(meshes[m][sub].bounds.center, Vector3.one * Mathf.Max(5f, meshes[m][sub].bounds.size.magnitude * 2f));
                        renderer = skinned;
                    }
                    else { part.AddComponent<MeshFilter>().sharedMesh = meshes[m][sub]; renderer = part.AddComponent<MeshRenderer>(); }
                    renderer.sharedMaterial = materials[m][sub];
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                    renderer.receiveShadows = true;
                    DeltaRenderBridge.Register(renderer);
                    renderers.Add(renderer);
                    infos.Add(new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = materials[m][sub], defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On, ignoreOverlays = false, hideOnDeath = false });
                    // Initially inactive parts are still registered as renderers but start
                    // disabled, and the skin records them as objects to keep off.
                    if (initiallyInactive)
                    {
                        part.SetActive(false);
                        resourceSkinActivations.Add(new SkinDefParams.GameObjectActivation { gameObject = part, shouldActivate = false });
                    }
                }
            }
            // Run after every renderer exists and before anchors are added, so the anchors' fixed
            // heights are not affected by the rig's scale.
            NormaliseVisual(source.transform, nodes);
            ChildLocator locator = root.AddComponent<ChildLocator>();
            // Anchors sit at fixed offsets under the root, used as fallbacks when a named bone is
            // absent.
            Transform chest = Anchor(root.transform, "DeltaChest", new Vector3(0, 1.05f, 0));
            Transform head = Anchor(root.transform, "DeltaHead", new Vector3(0, 1.65f, 0));
            Transform feet = Anchor(root.transform, "DeltaFeet", Vector3.zero);
            locator.AddChild("Chest", chest);
            locator.AddChild("Head", FindNode(nodes, "Bip001 Head") ?? head);
            locator.AddChild("Base", feet);
            locator.AddChild("FootL", FindNode(nodes, "Bip001 L Foot") ?? feet);
            locator.AddChild("FootR", FindNode(nodes, "Bip001 R Foot") ?? feet);
            locator.AddChild("HandL", FindNode(nodes, "Bip001 L Hand") ?? chest);
            locator.AddChild("HandR", FindNode(nodes, "Bip001 R Hand") ?? chest);
            // Muzzle is the same transform already registered as HandR.
            locator.AddChild("Muzzle", locator.FindChild("HandR"));
            locator.AddChild("Pelvis", FindNode(nodes, "Bip001 Pelvis") ?? chest);
            // Every node is then exposed under its own name unless that name is already taken, so
            // the fixed names above and the first node of a repeated name win.
            foreach (Transform node in nodes) if (locator.FindChild(node.name) == null) locator.AddChild(node.name, node);
            // Only bodies get a hurt box; the display model built with a null body has none.
            if (body)
            {
                HurtBoxGroup group = root.AddComponent<HurtBoxGroup>();
                GameObject hurtObject = new GameObject("DeltaMainHurtBox");
                hurtObject.transform.SetParent(root.transform, false);
                hurtObject.transform.localPosition = new Vector3(0, .95f, 0);
                // The collider uses the precise entity layer, with one capsule 1.75 tall and 0.32
                // in radius centred 0.95 above the root.
                hurtObject.layer = LayerIndex.entityPrecise.intVal;
                CapsuleCollider collider = hurtObject.AddComponent<CapsuleCollider>();
                collider.radius = .32f; collider.height = 1.75f; collider.isTrigger = false;
                HurtBox hurtBox = hurtObject.AddComponent<HurtBox>();
                hurtBox.healthComponent = body.GetComponent<HealthComponent>();
                hurtBox.hurtBoxGroup = group;
                hurtBox.indexInGroup = 0;
                hurtBox.isBullseye = true;
                hurtBox.damageModifier = HurtBox.DamageModifier.Normal;
                // The single hurt box is both the main box and the only bullseye.
                group.hurtBoxes = new[] { hurtBox };
                group.mainHurtBox = hurtBox;
                group.bullseyeCount = 1;
            }
            CharacterModel model = root.AddComponent<CharacterModel>();
            if (original)
                foreach (System.Reflection.FieldInfo field in typeof(CharacterModel).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                    if (field.FieldType == typeof(Material)) field.SetValue(model, field.GetValue(original));
            model.body = body;
            model.baseRendererInfos = infos.ToArray();
            model.baseLightInfos = new CharacterModel.LightInfo[0];
            model.autoPopulateLightInfos = false;
            model.itemDisplayRuleSet = null; model.fullBodyPing = true; model.CharacterOnScreen = true;
            Renderer visibilityRenderer = null;
            int visibilityVertices = -1;
            // Among renderers whose names do not contain "claymore", "weapon" or "sword", picks
            // the one with the most vertices; on a tie the first one found is kept.
            foreach (Renderer candidate in renderers)
            {
                if (candidate.name.IndexOf("claymore", StringComparison.OrdinalIgnoreCase) >= 0 || candidate.name.IndexOf("weapon", StringComparison.OrdinalIgnoreCase) >= 0 || candidate.name.IndexOf("sword", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                SkinnedMeshRenderer skinned = candidate as SkinnedMeshRenderer;
                MeshFilter filter = candidate.GetComponent<MeshFilter>();
                Mesh shared = skinned ? skinned.sharedMesh : filter ? filter.sharedMesh : null;
                if (shared && shared.vertexCount > visibilityVertices) { visibilityRenderer = candidate; visibilityVertices = shared.vertexCount; }
            }
            // When every renderer was excluded, no visibility checker is set.
            if (visibilityRenderer)
            {
                RendererVisiblity visibility = visibilityRenderer.gameObject.AddComponent<RendererVisiblity>();
                visibility.parentModel = model; visibility.isVisible = true; visibility.shouldUpdateVisuals = true;
                model.visibilityChecker = visibility;
            }
            // Empty lists rather than null, so code iterating them finds nothing to do.
            model.gameObjectActivationTransforms = new System.Collections.Generic.List<Transform>();
            model.customGameObjectActivationTransforms = new System.Collections.Generic.List<Transform>();
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skinFendaVelDelta";
            skin.nameToken = "DELTA_NAME";
            skin.rootObject = root;
            // The skin icon is a sprite over the whole portrait, which EnsureLoaded has loaded
            // before any model is built.
            skin.icon = Sprite.Create(portrait, new Rect(0f, 0f, portrait.width, portrait.height), new Vector2(.5f, .5f));
            skin.baseSkins = new SkinDef[0];
            SkinDefParams skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skinParams.name = "skinFendaVelDeltaParams";
            // The skin reuses the same renderer infos as the model, so applying it restores the
            // built materials.
            skinParams.rendererInfos = infos.ToArray();
            // Carries the initially inactive parts, so applying the skin keeps them switched off.
            skinParams.gameObjectActivations = resourceSkinActivations.ToArray();
            skinParams.meshReplacements = new SkinDefParams.MeshReplacement[0];
            skinParams.projectileGhostReplacements = new SkinDefParams.ProjectileGhostReplacement[0];
            skinParams.minionSkinReplacements = new SkinDefParams.MinionSkinReplacement[0];
            skinParams.lightReplacements = new CharacterModel.LightInfo[0];
            skin.skinDefParams = skinParams;
            ModelSkinController controller = root.AddComponent<ModelSkinController>();
            controller.skins = new[] { skin };
            controller.prefabInstantiationDatas = new ModelSkinController.AsyncPrefabInstantiationData[0];
            DeltaRig rig = root.AddComponent<DeltaRig>();
            // The rig receives the nodes in document order together with the renderers, and is
            // configured after every other component exists.
            rig.Configure(nodes, renderers.ToArray());
            return root;
        }

        private static void NormaliseVisual(Transform visual, Transform[] nodes)
        {
            // Gathers bounds of the visible meshes in the rig's local space to measure the
            // character's height.
            bool any = false; Bounds bounds = new Bounds();
            for (int m = 0; m < document.meshes.Length; m++)
            {
                DeltaMeshData data = document.meshes[m];
                // Skips hidden, initially inactive and empty meshes; when heightMeshes is
                // non-empty only meshes whose names contain one of its entries count.
                if (IsHiddenMesh(data.name, aliases) || IsInitiallyInactiveMesh(data.name, aliases) || meshes[m].Length == 0) continue;
                if (aliases.heightMeshes != null && aliases.heightMeshes.Length > 0)
                {
                    bool allowed = false;
                    foreach (string name in aliases.heightMeshes) if (data.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) { allowed = true; break; }
                    if (!allowed) continue;
                }
                if (data.name.IndexOf("weapon", StringComparison.OrdinalIgnoreCase) >= 0 || data.name.IndexOf("claymore", StringComparison.OrdinalIgnoreCase) >= 0 || data.name.IndexOf("sword", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // Only the first submesh is read, since every submesh of a mesh holds the same
                // vertices and skin data.
                Vector3[] vertices = meshes[m][0].vertices; BoneWeight[] weights = meshes[m][0].boneWeights; Matrix4x4[] boneMatrices = null;
                // Each bone matrix is the bone's current world matrix times its bind pose, taking
                // a vertex from bind space to its posed world position.
                if (data.bones != null && data.bones.Length > 0) { Matrix4x4[] binds = meshes[m][0].bindposes; boneMatrices = new Matrix4x4[data.bones.Length]; for (int b = 0; b < boneMatrices.Length; b++) boneMatrices[b] = nodes[data.bones[b]].localToWorldMatrix * binds[b]; }
                for (int v = 0; v < vertices.Length; v++)
                {
                    Vector3 world;
                    if (boneMatrices == null) world = nodes[data.node].TransformPoint(vertices[v]);
                    else { BoneWeight w = weights[v]; Vector3 p = vertices[v]; world = boneMatrices[w.boneIndex0].MultiplyPoint3x4(p) * w.weight0 + boneMatrices[w.boneIndex1].MultiplyPoint3x4(p) * w.weight1 + boneMatrices[w.boneIndex2].MultiplyPoint3x4(p) * w.weight2 + boneMatrices[w.boneIndex3].MultiplyPoint3x4(p) * w.weight3; }
                    Vector3 local = visual.InverseTransformPoint(world);
                    if (!any) { bounds = new Bounds(local, Vector3.zero); any = true; }
                    else bounds.Encapsulate(local);
                }
            }
            // Fails when no vertex was measured or the height is under 0.01, which would give a
            // huge scale.
            if (!any || bounds.size.y < .01f) throw new InvalidDataException("Real character has no measurable height.");
            float targetHeight = aliases.height > 0 ? aliases.height : 1.8f;
            // An explicit scale wins; otherwise the target height is divided by the measured one,
            // so a measured height of 0.9 with the default 1.8 gives a scale of 2.
            float scale = aliases.scale > 0 ? aliases.scale : targetHeight / bounds.size.y;
            visual.localScale = Vector3.one * scale;
            visual.localRotation = Quaternion.Euler(0, aliases.yaw, 0);
            Vector3 feet = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            // Places the rig so the bottom-centre point of the bounds lands at the root's origin
            // once rotation and scale are applied.
            visual.localPosition = -(visual.localRotation * (feet * scale));
        }

        private static Transform Anchor(Transform parent, string name, Vector3 local)
        {
            GameObject anchor = new GameObject(name);
            anchor.transform.SetParent(parent, false);
            anchor.transform.localPosition = local;
            return anchor.transform;
        }
        private static bool IsHiddenMesh(string name, DeltaAnimationAliases map)
        {
            // Case-insensitive substring match: any entry contained anywhere in the mesh name
            // hides it.
            foreach (string hidden in map.hiddenMeshes ?? new string[0]) if (name.IndexOf(hidden, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
        private static bool IsInitiallyInactiveMesh(string name, DeltaAnimationAliases map)
        {
            // Same substring rule as IsHiddenMesh, applied to the list of meshes that start
            // switched off.
            foreach (string inactive in map.initiallyInactiveMeshes ?? new string[0]) if (name.IndexOf(inactive, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
        /// <summary>
        /// Linear search that returns the first node with an exactly matching name, or null.
        /// </summary>
        private static Transform FindNode(Transform[] nodes, string name) { foreach (Transform t in nodes) if (t.name == name) return t; return null; }
        /// <summary>
        /// V2, V3 and Q4 return their fallback when the array is null or too short, and ignore any
        /// extra elements.
        /// </summary>
        internal static Vector2 V2(float[] values, Vector2 fallback) { return values == null || values.Length < 2 ? fallback : new Vector2(values[0], values[1]); }
        internal static Vector3 V3(float[] values, Vector3 fallback) { return values == null || values.Length < 3 ? fallback : new Vector3(values[0], values[1], values[2]); }
        /// <summary>
        /// Components are read in x, y, z, w order, and the quaternion is used without normalising.
        /// </summary>
        internal static Quaternion Q4(float[] values) { return values == null || values.Length < 4 ? Quaternion.identity : new Quaternion(values[0], values[1], values[2], values[3]); }
        /// <summary>
        /// Vectors3, Vectors2 and Vectors4 use integer division for the element count, so trailing
        /// values that do not fill a whole vector are dropped.
        /// </summary>
        private static Vector3[] Vectors3(float[] values) { Vector3[] r = new Vector3[values.Length / 3]; for (int i = 0; i < r.Length; i++) r[i] = new Vector3(values[i * 3], values[i * 3 + 1], values[i * 3 + 2]); return r; }
        private static Vector2[] Vectors2(float[] values) { Vector2[] r = new Vector2[values.Length / 2]; for (int i = 0; i < r.Length; i++) r[i] = new Vector2(values[i * 2], values[i * 2 + 1]); return r; }
        private static Vector4[] Vectors4(float[] values) { Vector4[] r = new Vector4[values.Length / 4]; for (int i = 0; i < r.Length; i++) r[i] = new Vector4(values[i * 4], values[i * 4 + 1], values[i * 4 + 2], values[i * 4 + 3]); return r; }
    }
}
