// Stand-in for the host engine's UI side (rect transforms, canvases, images), its UI events and its scene
// manager: plain data holders that keep what the plug-in sets, so its code runs. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine {
    /// <summary>
    /// The UI components here only hold property values with engine-like defaults, events keep an
    /// ordered listener list, and the scene manager reports one scene.
    /// </summary>
    public class RectTransform : Transform {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Canvas : Behaviour {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasGroup : Behaviour {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component {
        public Color color { get; set; } = Color.white;
    }
}

namespace UnityEngine.EventSystems {
    public abstract class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI {
    public abstract class Graphic : EventSystems.UIBehaviour {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        float fill = 1f;
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
    }

    public class RawImage : MaskableGraphic {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }
}

namespace UnityEngine.Events {
    public delegate void UnityAction();

    public class UnityEvent {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.SceneManagement {
    public struct Scene {
        public string name { get; internal set; }
        public bool IsValid() => name != null;
    }

    public static class SceneManager {
        /// <summary>
        /// This stub always returns a new scene named Stage, whereas Unity returns whichever scene
        /// is actually active.
        /// </summary>
        public static Scene GetActiveScene() => new Scene { name = "Stage" };
    }
}
