/*
 * Replaces the offhand weapon on a character prefab with a rigid mesh and material rebuilt from
 * files beside the assembly, then keeps that replacement in place afterwards. Install checks the
 * renderer's hierarchy, swaps its mesh and material, and patches the default material in the
 * model's base renderer infos and in every skin's renderer infos. The rebuilt mesh and material
 * are loaded once by EnsureSource into static fields, which Install, ReplaceDefault and the
 * binding component all read. DeltaFrenzyWeaponBinding lives on the model object and reapplies the
 * mesh and material on start, on Configure and whenever a skin is applied, since a skin could
 * otherwise restore the old default material.
 */
using System;
using System.IO;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace FendaVel
{
    internal static class DeltaFrenzyWeapon
    {
        /// <summary>
        /// Shared cache filled only at the end of a successful EnsureSource; while null,
        /// RepairDefault does nothing.
        /// </summary>
        internal static Mesh sourceMesh;
        internal static Material sourceMaterial;

        internal static void Install(GameObject bodyOrDisplay)
        {
            if (!bodyOrDisplay)
            {
                throw new ArgumentNullException("bodyOrDisplay");
            }

            // Loads before any renderer is touched, so a bad source file throws before the prefab
            // is changed.
            EnsureSource();
            int installed = 0;
            foreach (MeshRenderer renderer in bodyOrDisplay.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Every renderer with this name is replaced, and the count is only checked after
                // the loop, so finding two throws after both have already been changed.
                if (renderer.name != "DreamSword_Offhand_Part0")
                {
                    continue;
                }

                Transform weaponNode = renderer.transform.parent;
                // The renderer must sit under Claymore, which in turn sits under Bip001 Prop3; any
                // other parent chain throws instead of being patched.
                if (!weaponNode || weaponNode.name != "Claymore" || !weaponNode.parent || weaponNode.parent.name != "Bip001 Prop3")
                {
                    throw new InvalidDataException("The original AF01 Prop3 weapon attachment changed.");
                }

                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (!filter)
                {
                    throw new InvalidDataException("AF01 offhand must remain a rigid source weapon.");
                }

                filter.sharedMesh = sourceMesh;
                renderer.sharedMaterial = sourceMaterial;
                installed++;

                CharacterModel model = renderer.GetComponentInParent<CharacterModel>(true);
                if (!model)
                {
                    throw new InvalidDataException("Original AF01 offhand has no character model in its prefab hierarchy.");
                }

                // The base infos and each skin's infos hold their own default material for this
                // renderer, so all of them are rewritten or a skin change would bring the old
                // material back.
                ReplaceDefault(model.baseRendererInfos, renderer);
                ModelSkinController skins = renderer.GetComponentInParent<ModelSkinController>(true);
                if (skins && skins.skins != null)
                {
                    foreach (SkinDef skin in skins.skins)
                    {
                        if (skin && skin.skinDefParams)
                        {
                            ReplaceDefault(skin.skinDefParams.rendererInfos, renderer);
                        }
                    }
                }

                // Reuses a binding already in the hierarchy, so calling Install again on the same
                // prefab does not stack components.
                DeltaFrenzyWeaponBinding binding = renderer.GetComponentInParent<DeltaFrenzyWeaponBinding>(true);
                if (!binding)
                {
                    binding = model.gameObject.AddComponent<DeltaFrenzyWeaponBinding>();
                }
                binding.Configure(renderer);

                if (!model.GetComponent<DeltaLocomotion>())
                {
                    model.gameObject.AddComponent<DeltaLocomotion>();
                }
            }

            if (installed != 1)
            {
                throw new InvalidDataException("Expected exactly one original AF01 Prop3 offhand renderer, found " + installed + ".");
            }

            CorePlugin.LogInfo("Original AF01 blue H28 offhand restored: 3417 source vertices, original Prop3 attachment.");
        }

        /// <summary>
        /// Matches by renderer reference; each matching element is edited through a local copy and
        /// written back into the array, and a null array is a no-op.
        /// </summary>
        internal static void ReplaceDefault(CharacterModel.RendererInfo[] infos, Renderer renderer)
        {
            if (infos == null)
            {
                return;
            }

            for (int index = 0; index < infos.Length; index++)
            {
                if (infos[index].renderer == renderer)
                {
                    CharacterModel.RendererInfo info = infos[index];
                    info.defaultMaterial = sourceMaterial;
                    // Cleared so the entry carries only the direct sourceMaterial reference.
                    info.defaultMaterialAddress = null;
                    infos[index] = info;
                }
            }
        }

        private static void EnsureSource()
        {
            // Both cached values must be present; they are assigned together at the end, so a
            // throw partway through leaves both null and the next call retries from the files.
            if (sourceMesh && sourceMaterial)
            {
                return;
            }

            string root = Path.Combine(Path.GetDirectoryName(typeof(DeltaFrenzyWeapon).Assembly.Location), "Assets", "Weapons");
            Newtonsoft.Json.Linq.JObject metadata = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(root, "DeltaOffhandH28.json")));
            // Each listed metadata field must equal its expected string or version exactly, or
            // loading stops before any asset is built.
            if ((int)metadata["version"] != 1 || (string)metadata["coordinates"] != "Unity"
                || (string)metadata["sourceAnchor"] != "AF01_Prop3" || (string)metadata["sourceNodePath"] != "Avatar/Bip001/Bip001 Prop3/Claymore"
                || (string)metadata["materialName"] != "Weapon_Claymore_H28_255_6_Material")
            {
                throw new InvalidDataException("Invalid original H28 offhand source contract.");
            }

            DeltaMeshData source = Newtonsoft.Json.JsonConvert.DeserializeObject<DeltaMeshData>(metadata["mesh"].ToString());
            // 10251 floats is 3417 vertices times 3 components; a single submesh and no bones
            // (null or empty) are required because the mesh is used unskinned.
            if (source.positions == null || source.positions.Length != 10251 || source.submeshes == null || source.submeshes.Length != 1 || source.bones != null && source.bones.Length != 0)
            {
                throw new InvalidDataException("Invalid original H28 rigid mesh.");
            }

            var textures = new System.Collections.Generic.Dictionary<string, Texture2D>(StringComparer.Ordinal);
            foreach (Newtonsoft.Json.Linq.JObject reference in (Newtonsoft.Json.Linq.JArray)metadata["textures"])
            {
                string file = (string)reference["file"];
                // GetFileName returns the input unchanged only when it has no directory part, so
                // reads stay inside the Weapons folder.
                if (string.IsNullOrEmpty(file) || Path.GetFileName(file) != file)
                {
                    throw new InvalidDataException("Invalid H28 texture filename.");
                }

                byte[] bytes = File.ReadAllBytes(Path.Combine(root, file));
                using (var hash = System.Security.Cryptography.SHA256.Create())
                {
                    // Compares the lowercase hex SHA-256 of the bytes with the recorded value, so
                    // any changed file throws instead of loading.
                    if (BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() != (string)reference["sha256"])
                    {
                        throw new InvalidDataException("Original H28 texture hash changed: " + file);
                    }
                }

                // The 2x2 size is replaced by LoadImage; mipmaps are requested when the source had
                // more than one level, and colorSpace 0 is passed as the linear flag.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, (int)reference["sourceMipCount"] > 1, (int)reference["colorSpace"] == 0)
                {
                    name = (string)reference["name"]
                };
                if (!texture.LoadImage(bytes, false))
                {
                    throw new InvalidDataException("Invalid original H28 texture: " + file);
                }

                Newtonsoft.Json.Linq.JObject settings = (Newtonsoft.Json.Linq.JObject)reference["settings"];
                texture.wrapModeU = (TextureWrapMode)(int)settings["m_WrapU"];
                texture.wrapModeV = (TextureWrapMode)(int)settings["m_WrapV"];
                texture.wrapModeW = (TextureWrapMode)(int)settings["m_WrapW"];
                texture.filterMode = (FilterMode)(int)settings["m_FilterMode"];
                texture.anisoLevel = (int)settings["m_Aniso"];
                texture.mipMapBias = (float)settings["m_MipBias"];
                // Stored under both its id and its file name, so lookups by either key return the
                // same texture.
                textures[(string)reference["id"]] = texture;
                textures[file] = texture;
            }

            Material material = DeltaSourceMaterials.TryBuild((string)metadata["materialName"], textures);
            if (!material)
            {
                // LastFailure is read right after the failed TryBuild so the message reports that
                // attempt.
                throw new InvalidDataException("Original H28 source material could not be restored: " + DeltaSourceMaterials.LastFailure);
            }

            var mesh = new Mesh
            {
                name = "Delta_Original_AF01_Prop3_Claymore_H28",
                indexFormat = IndexFormat.UInt16
            };
            mesh.vertices = V3(source.positions);
            mesh.normals = V3(source.normals);
            // Tangents are optional and only used when exactly 3417 times 4 floats are given.
            if (source.tangents != null && source.tangents.Length == 13668)
            {
                mesh.tangents = V4(source.tangents);
            }

            Newtonsoft.Json.Linq.JObject channels = (Newtonsoft.Json.Linq.JObject)metadata["vertexChannels"];
            foreach (Newtonsoft.Json.Linq.JObject uv in (Newtonsoft.Json.Linq.JArray)channels["uvChannels"])
            {
                int dimension = (int)uv["dimension"];
                // A dimension of 0 marks an unused channel and is skipped rather than rejected.
                if (dimension == 0)
                {
                    continue;
                }

                Newtonsoft.Json.Linq.JArray values = (Newtonsoft.Json.Linq.JArray)uv["values"];
                // For dimension 2 the array must hold 6834 values; vertex i reads values[2i] and
                // values[2i+1], leaving z and w at zero.
                if (dimension < 1 || dimension > 4 || values.Count != 3417 * dimension)
                {
                    throw new InvalidDataException("Invalid original H28 UV channel.");
                }

                var converted = new System.Collections.Generic.List<Vector4>(3417);
                for (int i = 0; i < 3417; i++)
                {
                    var value = Vector4.zero;
                    for (int c = 0; c < dimension; c++)
                    {
                        value[c] = (float)values[i * dimension + c];
                    }
                    converted.Add(value);
                }
                mesh.SetUVs((int)uv["channel"], converted);
            }

            Newtonsoft.Json.Linq.JArray colors = (Newtonsoft.Json.Linq.JArray)channels["colors"];
            // An empty color array means the mesh gets no vertex colors; otherwise 13668 is 3417
            // vertices times RGBA.
            if (colors.Count != 0)
            {
                if (colors.Count != 13668)
                {
                    throw new InvalidDataException("Invalid original H28 vertex colors.");
                }

                Color[] converted = new Color[3417];
                for (int i = 0; i < converted.Length; i++)
                {
                    converted[i] = new Color((float)colors[i * 4], (float)colors[i * 4 + 1], (float)colors[i * 4 + 2], (float)colors[i * 4 + 3]);
                }
                mesh.colors = converted;
            }
            // Set after vertices, because Unity checks triangle indices against the current vertex
            // count; bounds are recomputed afterwards from the new vertices.
            mesh.triangles = source.submeshes[0].indices;
            mesh.RecalculateBounds();
            sourceMesh = mesh;
            sourceMaterial = material;
        }

        private static Vector3[] V3(float[] values)
        {
            // A count not divisible by 3 throws; for 10251 floats this yields 3417 vectors.
            if (values == null || values.Length % 3 != 0)
            {
                throw new InvalidDataException("Invalid H28 vector data.");
            }

            var output = new Vector3[values.Length / 3];
            for (int index = 0; index < output.Length; index++)
            {
                output[index] = new Vector3(values[index * 3], values[index * 3 + 1], values[index * 3 + 2]);
            }

            return output;
        }

        private static Vector4[] V4(float[] values)
        {
            // Any leftover floats past a multiple of 4 are dropped; the caller only passes 13668
            // floats, giving 3417 tangents.
            var output = new Vector4[values.Length / 4];
            for (int index = 0; index < output.Length; index++)
            {
                output[index] = new Vector4(values[index * 4], values[index * 4 + 1], values[index * 4 + 2], values[index * 4 + 3]);
            }
            return output;
        }
    }

    /// <summary>
    /// Sits on the CharacterModel object and keeps the offhand's mesh and material set after
    /// instantiation and skin changes.
    /// </summary>
    public sealed class DeltaFrenzyWeaponBinding : MonoBehaviour
    {
        /// <summary>
        /// Serialized so the reference set by Configure on the prefab carries over to instantiated
        /// copies.
        /// </summary>
        [SerializeField]
        private Renderer offhand;
        private ModelSkinController skins;
        private CharacterModel character;

        internal void Configure(Renderer source)
        {
            offhand = source;
            Bind();
            // -1 stands for a repair not caused by a skin event; RepairDefault ignores the index.
            RepairDefault(-1);
        }

        void Awake()
        {
            Bind();
        }

        void OnEnable()
        {
            Bind();
        }

        void Start()
        {
            Bind();
            RepairDefault(-1);
        }

        /// <summary>
        /// Called from several lifecycle points, so each step only fills what is missing; the
        /// offhand falls back to a name search when no reference was serialized.
        /// </summary>
        private void Bind()
        {
            if (!character)
            {
                character = GetComponent<CharacterModel>();
            }
            if (!offhand)
            {
                foreach (MeshRenderer candidate in GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (candidate.name == "DreamSword_Offhand_Part0")
                    {
                        offhand = candidate;
                        break;
                    }
                }
            }

            ModelSkinController current = GetComponent<ModelSkinController>();
            // Returning when the controller is unchanged keeps repeated Bind calls from
            // subscribing the handler more than once.
            if (skins == current)
            {
                return;
            }
            if (skins)
            {
                // Unsubscribes from the previous controller before switching, so it stops calling
                // into this component.
                skins.onSkinApplied -= RepairDefault;
            }
            skins = current;
            if (skins)
            {
                skins.onSkinApplied += RepairDefault;
            }
        }

        private void RepairDefault(int skinIndex)
        {
            // Silently skips until the model, the renderer and both cached assets exist, e.g. when
            // EnsureSource has not yet succeeded.
            if (!character || !offhand || !DeltaFrenzyWeapon.sourceMesh || !DeltaFrenzyWeapon.sourceMaterial)
            {
                return;
            }

            MeshFilter filter = offhand.GetComponent<MeshFilter>();
            if (filter)
            {
                filter.sharedMesh = DeltaFrenzyWeapon.sourceMesh;
            }
            // Rewrites only the base renderer infos; the skin infos were already patched by
            // Install.
            DeltaFrenzyWeapon.ReplaceDefault(character.baseRendererInfos, offhand);
            offhand.sharedMaterial = DeltaFrenzyWeapon.sourceMaterial;
            // Flags the model with forceUpdate so the edited renderer infos are taken up.
            character.forceUpdate = true;
        }

        void OnDestroy()
        {
            // Drops the skin event subscription so the controller does not keep calling this
            // destroyed component.
            if (skins)
            {
                skins.onSkinApplied -= RepairDefault;
            }
        }
    }
}
