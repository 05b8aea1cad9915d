// Stand-in for the host engine's camera: keeps its settings, computes its real view and projection matrices,
// and at every rendered frame (HostLoop.Render) runs each enabled camera's callbacks and image effects in the
// engine's order, drawing nothing.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine {
    public class Camera : Behaviour {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;
        public static Camera current { get; private set; }
        /// <summary>
        /// Every camera without a target texture takes its pixel size from these fixed values;
        /// Unity reads the real screen size instead.
        /// </summary>
        public static int screenWidth = 1920, screenHeight = 1080;
        static readonly List<Camera> all = new List<Camera>();
        static readonly Dictionary<Type, MethodInfo> effects = new Dictionary<Type, MethodInfo>();

        static Camera() { HostLoop.Render += RenderAll; }

        // Replaced, never changed in place, so a cloned camera keeps its own command buffers.
        Dictionary<CameraEvent, CommandBuffer[]> buffers = new Dictionary<CameraEvent, CommandBuffer[]>();
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public RenderTexture targetTexture { get; set; }
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.DeferredShading;
        /// <summary>
        /// UsePlayerSettings always resolves to deferred shading here, while Unity resolves it from
        /// the player settings and what the hardware supports.
        /// </summary>
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.DeferredShading : renderingPath;
        public int scaledPixelWidth => targetTexture ? targetTexture.width : Math.Max(1, (int)(screenWidth * rect.width));
        public int scaledPixelHeight => targetTexture ? targetTexture.height : Math.Max(1, (int)(screenHeight * rect.height));
        public float aspect => (float)scaledPixelWidth / scaledPixelHeight;
        // Right-handed view space looking down -z, as the engine's camera matrices are.
        public Matrix4x4 worldToCameraMatrix {
            get { Matrix4x4 m = transform.worldToLocalMatrix; for (int c = 0; c < 4; c++) m[2, c] = -m[2, c]; return m; }
        }
        public Matrix4x4 projectionMatrix {
            get {
                float f = 1f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f), n = nearClipPlane, far = farClipPlane;
                Matrix4x4 p = Matrix4x4.zero;
                p[0, 0] = f / aspect; p[1, 1] = f; p[2, 2] = -(far + n) / (far - n); p[2, 3] = -2f * far * n / (far - n); p[3, 2] = -1f;
                return p;
            }
        }
        public Matrix4x4 nonJitteredProjectionMatrix => projectionMatrix;
        public Matrix4x4 cullingMatrix => projectionMatrix * worldToCameraMatrix;

        public Camera() { all.Add(this); }
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) { var list = new List<CommandBuffer>(GetCommandBuffers(evt)) { buffer }; SetBuffers(evt, list); }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { var list = new List<CommandBuffer>(GetCommandBuffers(evt)); list.Remove(buffer); SetBuffers(evt, list); }
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => buffers.TryGetValue(evt, out var list) ? (CommandBuffer[])list.Clone() : new CommandBuffer[0];
        void SetBuffers(CameraEvent evt, List<CommandBuffer> list) => buffers = new Dictionary<CameraEvent, CommandBuffer[]>(buffers) { [evt] = list.ToArray() };

        public static void RenderAll() {
            all.RemoveAll(c => !c);
            Camera[] cameras = all.ToArray();
            Array.Sort(cameras, (a, b) => a.depth.CompareTo(b.depth));
            foreach (Camera camera in cameras) if (camera && camera.isActiveAndEnabled) camera.Render();
        }

        public void Render() {
            current = this;
            try {
                Invoke(onPreCull); SendAll("OnPreCull");
                Invoke(onPreRender); SendAll("OnPreRender");
                RenderTexture image = new RenderTexture(scaledPixelWidth, scaledPixelHeight, 24, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { name = "Camera image" };
                foreach (Behaviour effect in gameObject.GetComponents<Behaviour>()) {
                    MethodInfo m = ImageEffect(effect.GetType());
                    if (m == null || !effect.enabled) continue;
                    RenderTexture dest = new RenderTexture(image.width, image.height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { name = "Image effect" };
                    try { m.Invoke(effect, new object[] { image, dest }); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    image = dest;
                }
                if (targetTexture) Graphics.Blit(image, targetTexture);
                Invoke(onPostRender); SendAll("OnPostRender");
            } finally { current = null; }
        }

        void Invoke(CameraCallback callback) {
            if (callback == null) return;
            foreach (CameraCallback each in callback.GetInvocationList())
                try { each(this); } catch (Exception e) { Debug.LogException(e); }
        }

        void SendAll(string message) {
            foreach (Behaviour b in gameObject.GetComponents<Behaviour>()) if (b && b.enabled) b.Send(message);
        }

        static MethodInfo ImageEffect(Type type) {
            if (!effects.TryGetValue(type, out MethodInfo m))
                effects[type] = m = type.GetMethod("OnRenderImage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(RenderTexture), typeof(RenderTexture) }, null);
            return m;
        }
    }
}
