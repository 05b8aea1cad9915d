// Stand-in for the host's sound engine (its global types): name hashing, banks loaded from memory by
// their header id, posted events with fresh playing ids, and lists of everything the plug-in asked for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

// The plug-in imports this namespace without using a member of it; the marker type lets the `using` resolve.
namespace AK.Wwise { public static class SoundEngineMarker { } }

public enum AKRESULT { AK_Success = 1, AK_Fail = 2, AK_InvalidFile = 3, AK_IDNotFound = 4 }

[Flags]
public enum AkCallbackType : uint { AK_EnableGetSourcePlayPosition = 1048576u }

public static class AkCallbackManager
{
    public delegate void EventCallback(object cookie, AkCallbackType type, object info);
}

public static class AkSoundEngine
{
    // Stand-in only: records of what the plug-in gave the engine.
    public sealed class Post
    {
        public uint PlayingId, EventId, Flags;
        public GameObject GameObject;
        public float Time;
        public bool Stopped;
        // The object's RTPC values and output bus volume in force when the event was posted.
        public (uint Id, float Value)[] Rtpcs;
        public float BusVolume;
    }
    public static readonly List<Post> Posted = new List<Post>();
    public static readonly List<uint> StoppedIds = new List<uint>();
    public static readonly List<(uint Id, float Value, GameObject GameObject)> RtpcValues = new List<(uint, float, GameObject)>();
    public static readonly List<(GameObject Emitter, GameObject Listener, float Volume)> BusVolumes = new List<(GameObject, GameObject, float)>();
    public static readonly Dictionary<GameObject, string> Registered = new Dictionary<GameObject, string>();
    public static readonly Dictionary<GameObject, Vector3> Positions = new Dictionary<GameObject, Vector3>();
    public static readonly HashSet<uint> LoadedBanks = new HashSet<uint>();
    // Every name the engine was asked to hash, by its id, so a run can show posted events by name.
    public static readonly Dictionary<uint, string> Names = new Dictionary<uint, string>();
    private static uint nextPlayingId;

    static AkSoundEngine() { WriteHostInitBank(); }

    // Stand-in only: the host's Init.bnk under the streaming assets path (BKHD chunk, bank version 150).
    public static void WriteHostInitBank()
    {
        string dir = Path.Combine(Application.streamingAssetsPath, "Audio", "GeneratedSoundBanks", "Windows");
        Directory.CreateDirectory(dir);
        using (var w = new BinaryWriter(File.Create(Path.Combine(dir, "Init.bnk"))))
        {
            w.Write(Encoding.ASCII.GetBytes("BKHD"));
            w.Write(8u);
            w.Write(150u);
            w.Write(GetIDFromString("Init"));
        }
    }

    public static bool IsInitialized() => true;

    public static uint GetIDFromString(string name)
    {
        uint hash = 2166136261u;
        foreach (byte b in Encoding.UTF8.GetBytes(name.ToLowerInvariant())) hash = (hash * 16777619u) ^ b;
        Names[hash] = name;
        return hash;
    }

    public static AKRESULT LoadBankMemoryCopy(IntPtr memory, uint size, out uint bankId)
    {
        bankId = 0;
        if (size < 16) return AKRESULT.AK_InvalidFile;
        var header = new byte[16];
        Marshal.Copy(memory, header, 0, 16);
        if (Encoding.ASCII.GetString(header, 0, 4) != "BKHD") return AKRESULT.AK_InvalidFile;
        bankId = BitConverter.ToUInt32(header, 12);
        LoadedBanks.Add(bankId);
        return AKRESULT.AK_Success;
    }

    public static AKRESULT UnloadBank(uint bankId, IntPtr memory) => LoadedBanks.Remove(bankId) ? AKRESULT.AK_Success : AKRESULT.AK_IDNotFound;

    public static uint PostEvent(uint eventId, GameObject gameObject) => PostEvent(eventId, gameObject, 0u, null, null);

    public static uint PostEvent(uint eventId, GameObject gameObject, uint flags, AkCallbackManager.EventCallback callback, object cookie)
    {
        int bus = BusVolumes.FindLastIndex(b => (object)b.Emitter == gameObject);
        var post = new Post { PlayingId = ++nextPlayingId, EventId = eventId, GameObject = gameObject, Flags = flags, Time = UnityEngine.Time.time,
            Rtpcs = RtpcValues.Where(r => (object)r.GameObject == gameObject).GroupBy(r => r.Id).Select(g => (g.Key, g.Last().Value)).ToArray(),
            BusVolume = bus < 0 ? 1f : BusVolumes[bus].Volume };
        Posted.Add(post);
        return post.PlayingId;
    }

    public static void StopPlayingID(uint playingId)
    {
        StoppedIds.Add(playingId);
        Post post = Posted.Find(p => p.PlayingId == playingId);
        if (post != null) post.Stopped = true;
    }

    public static AKRESULT GetSourcePlayPosition(uint playingId, out int position, bool extrapolate)
    {
        Post post = Posted.Find(p => p.PlayingId == playingId);
        position = post == null ? 0 : (int)((UnityEngine.Time.time - post.Time) * 1000f);
        return post != null && !post.Stopped ? AKRESULT.AK_Success : AKRESULT.AK_IDNotFound;
    }

    public static AKRESULT SetRTPCValue(uint rtpcId, float value, GameObject gameObject)
    {
        RtpcValues.Add((rtpcId, value, gameObject));
        return AKRESULT.AK_Success;
    }

    public static AKRESULT SetGameObjectOutputBusVolume(GameObject emitter, GameObject listener, float volume)
    {
        BusVolumes.Add((emitter, listener, volume));
        return AKRESULT.AK_Success;
    }

    public static AKRESULT RegisterGameObj(GameObject gameObject, string name)
    {
        Registered[gameObject] = name;
        return AKRESULT.AK_Success;
    }

    public static AKRESULT UnregisterGameObj(GameObject gameObject) => Registered.Remove(gameObject) ? AKRESULT.AK_Success : AKRESULT.AK_IDNotFound;

    public static AKRESULT SetObjectPosition(GameObject gameObject, Transform transform)
    {
        Positions[gameObject] = transform.position;
        return AKRESULT.AK_Success;
    }
}
