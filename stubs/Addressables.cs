// Stand-in for the host's content-by-address loader: an address resolves to content the game stand-in
// makes (RoR2.HostContent); loads complete at once, so the plug-in's loading code runs.
using System.Collections;

namespace UnityEngine.ResourceManagement.AsyncOperations {
    public struct AsyncOperationHandle<TObject> : IEnumerator {
        readonly TObject result;
        internal AsyncOperationHandle(TObject result) { this.result = result; }
        public TObject Result => result;
        public bool IsDone => true;
        public TObject WaitForCompletion() => result;
        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => false;
        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.AddressableAssets {
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) {
            var asset = RoR2.HostContent.Load(key as string);
            return new AsyncOperationHandle<T>(asset is T typed ? typed : default);
        }
    }
}
