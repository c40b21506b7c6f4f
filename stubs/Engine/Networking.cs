// Stand-in for the host engine's networking (UNet) and asset loading, not their code: a single-player host, and state bytes written and read back.
using System.IO;
using UnityEngine;

namespace UnityEngine.Networking
{
    /// <summary>A single-player host is server and client at once; tests may turn the server off.</summary>
    public static class NetworkServer
    {
        public static bool active = true;
        public static void Spawn(GameObject obj) { }
        public static void Destroy(GameObject obj) => Object.Destroy(obj);
    }

    public sealed class NetworkIdentity : MonoBehaviour { public bool hasAuthority; }

    public class NetworkBehaviour : MonoBehaviour
    {
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
    }

    public sealed class NetworkTransform : NetworkBehaviour
    {
        public enum TransformSyncMode { SyncNone, SyncTransform }
        public TransformSyncMode transformSyncMode;
        public float sendInterval = 0.1f;
    }

    public sealed class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public void Write(bool value) => writer.Write(value);
        public void Write(byte value) => writer.Write(value);
        public void Write(int value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    public sealed class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer)); }
        public bool ReadBoolean() => reader.ReadBoolean();
        public byte ReadByte() => reader.ReadByte();
        public int ReadInt32() => reader.ReadInt32();
        public float ReadSingle() => reader.ReadSingle();
        public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        /// <summary>Bytes written but not read.</summary>
        public long Remaining => reader.BaseStream.Length - reader.BaseStream.Position;
    }
}

namespace UnityEngine.AddressableAssets
{
    public struct AsyncOperationHandle<T>
    {
        readonly T result;
        internal AsyncOperationHandle(T result) { this.result = result; }
        public T WaitForCompletion() => result;
    }

    /// <summary>Loads the game's addressable assets by key, each built once by the stand-in game.</summary>
    public static class Addressables
    {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object =>
            new AsyncOperationHandle<T>(RoR2.GameAssets.Load((string)key) as T);
    }
}
