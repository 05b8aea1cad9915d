/*
 * Serializable classes describing an imported model. It holds a node hierarchy linked by integer
 * parent indices with flat transform arrays, meshes with flat vertex, skinning and submesh index
 * data, materials and textures, animation clips with per-node curves, and morph channels with
 * per-vertex position, normal and tangent arrays. DeltaAnimationAliases maps action roles to clip
 * names and carries mesh name lists and material overrides; its Get method is the only logic here.
 */
using System;
using BepInEx;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace FendaVel;

[Serializable]
internal sealed class DeltaModelDocument
{
    public int version;
    public string coordinates;
    public string name;
    public DeltaNodeData[] nodes;
    public DeltaMeshData[] meshes;
    public DeltaMaterialData[] materials;
    public DeltaTextureData[] textures;
    public DeltaAnimationData[] animations;
    public DeltaMorphData[] morphs;
}

[Serializable]
internal sealed class DeltaNodeData
{
    public string name;
    public string path;
    public int parent;
    public float[] position;
    public float[] rotation;
    public float[] scale;
}

[Serializable]
internal sealed class DeltaMeshData
{
    public string name;
    public string path;
    public int node;
    public float[] positions;
    public float[] normals;
    public float[] uvs;
    public float[] tangents;
    public float[] weights;
    public int[] boneIndices;
    public int[] bones;
    public string[] bonePaths;
    public float[][] bindposes;
    public DeltaSubmeshData[] submeshes;
}

[Serializable]
internal sealed class DeltaSubmeshData
{
    /// <summary>
    /// Typed as object, so callers must check the runtime type before using it.
    /// </summary>
    public object material;
    public int[] indices;
}

[Serializable]
internal sealed class DeltaMaterialData
{
    public string name;
    public float[] diffuse;
    public DeltaMaterialTexture[] textures;
}

[Serializable]
internal sealed class DeltaMaterialTexture
{
    public string name;
    public int dest;
    public float[] offset;
    public float[] scale;
}

[Serializable]
internal sealed class DeltaTextureData
{
    public string name;
    public string file;
}

[Serializable]
internal sealed class DeltaAnimationData
{
    public string name;
    public float sampleRate;
    public float duration;
    public DeltaAnimationTrack[] tracks;
}

[Serializable]
internal sealed class DeltaAnimationTrack
{
    public int node;
    public string path;
    public DeltaCurve position;
    public DeltaCurve rotation;
    public DeltaCurve euler;
    public DeltaCurve scale;
    public object blendShape;
}

[Serializable]
internal sealed class DeltaCurve
{
    public float[] times;
    public float[] values;
}

[Serializable]
internal sealed class DeltaBlendShapeCurve
{
    public string name;
    public float[] times;
    public float[] values;
}

[Serializable]
internal sealed class DeltaMorphData
{
    public int node;
    public string path;
    public DeltaMorphChannel[] channels;
}

[Serializable]
internal sealed class DeltaMorphChannel
{
    public string name;
    public DeltaMorphFrame[] frames;
}

[Serializable]
internal sealed class DeltaMorphFrame
{
    public float weight;
    public DeltaMorphVertex[] vertices;
}

[Serializable]
internal sealed class DeltaMorphVertex
{
    public int index;
    public float[] position;
    public float[] normal;
    public float[] tangent;
}

[Serializable]
internal sealed class DeltaMaterialOverride
{
    public string material;
    public float[] scale;
    public float[] offset;
    public bool cutout;
}

[Serializable]
internal sealed class DeltaAnimationAliases
{
    public string idle;
    public string run;
    public string attack1;
    public string attack2;
    public string attack3;
    public string attack4;
    public string attack5;
    public string attack6;
    public string frenzy1;
    public string frenzy2;
    public string frenzy3;
    public string charge;
    public string chargeRelease;
    public string dodge;
    public string dodgeBackward;
    public string parryStart;
    public string parry;
    public string counter;
    public string counterAuto;
    public string appear;
    public string frenzyIdle;
    public string frenzyRun;
    /// <summary>
    /// Numeric settings; Get returns null for these because it only returns string-typed fields.
    /// </summary>
    public float height;
    public float scale;
    public float yaw;
    /// <summary>
    /// These fields are string[], not string, so Get returns null for them too.
    /// </summary>
    public string[] frenzyOnlyMeshes;
    public string[] normalOnlyMeshes;
    public string[] heightMeshes;
    public string[] hiddenMeshes;
    public string[] initiallyInactiveMeshes;
    public DeltaMaterialOverride[] materialOverrides;

    /// <summary>
    /// Finds a public instance field by exact, case-sensitive name through reflection and returns
    /// its value only when the field type is string. For example, Get("idle") returns idle, while
    /// Get("height"), Get("Idle") or an unknown key returns null. A null key makes GetField throw
    /// ArgumentNullException.
    /// </summary>
    public string Get(string key)
    {
        var field = GetType().GetField(key);
        return field != null && field.FieldType == typeof(string) ? (string)field.GetValue(this) : null;
    }
}
