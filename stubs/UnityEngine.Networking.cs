// Stand-in for the host engine's networking layer: server/client flags, network identity with its
// asset id, behaviours with dirty bits and serialize hooks, and a writer/reader over a byte buffer.
// A client peer can share the process: its copies of the server's objects run their code as that client.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active { get; set; }
    }

    public static class NetworkClient
    {
        public static bool active { get; set; }
        // Stand-in entry: runs code as the client peer of this process (server flag off, client flag on) until disposed.
        public static IDisposable RunAsClient() => new ClientScope();
        private sealed class ClientScope : IDisposable
        {
            private readonly bool server = NetworkServer.active, client = active;
            public ClientScope() { NetworkServer.active = false; active = true; }
            public void Dispose() { NetworkServer.active = server; active = client; }
        }
    }

    public struct NetworkHash128
    {
        private byte[] bytes;
        public static NetworkHash128 Parse(string text) =>
            new NetworkHash128 { bytes = Enumerable.Range(0, text.Length / 2).Select(i => byte.Parse(text.Substring(i * 2, 2), NumberStyles.HexNumber)).ToArray() };
        public override string ToString() => bytes == null ? "" : string.Concat(bytes.Select(b => b.ToString("x2")));
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        [SerializeField] private NetworkHash128 m_AssetId;
        public NetworkHash128 assetId => m_AssetId;
        private bool clientCopy;
        // Stand-in: marks the client peer's copy of a server object. It has no authority, and every message of an object
        // under it runs as the client.
        public bool isClientCopy
        {
            get => clientCopy;
            set { clientCopy = value; Component.MessageScope ??= c => c.transform.root.GetComponent<NetworkIdentity>() is NetworkIdentity id && id.clientCopy ? NetworkClient.RunAsClient() : null; }
        }
        public bool hasAuthority => !clientCopy;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public uint syncVarDirtyBits { get; private set; }
        public void SetDirtyBit(uint bits) { syncVarDirtyBits |= bits; }
        public void ClearAllDirtyBits() { syncVarDirtyBits = 0u; }
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
    }

    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public void Write(bool value) => writer.Write(value);
        public void Write(int value) => writer.Write(value);
        public void Write(uint value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public void Write(string value) => writer.Write(value ?? "");
        public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    public class NetworkReader
    {
        private readonly BinaryReader reader;
        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer)); }
        public bool ReadBoolean() => reader.ReadBoolean();
        public int ReadInt32() => reader.ReadInt32();
        public uint ReadUInt32() => reader.ReadUInt32();
        public float ReadSingle() => reader.ReadSingle();
        public string ReadString() => reader.ReadString();
        public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }
}
