// Stand-in for the Unity parts a scene is built from: time, meshes and renderers, colliders,
// the animator, textures and sprites, fonts, key codes, and the UI (RectTransform, Text, Button,
// UnityEvent). Nothing is drawn: meshes carry their bounds, UI carries its text and listeners.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>
        /// Time moves only when it is set here, while Unity advances time and deltaTime itself
        /// every frame.
        /// </summary>
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class MeshRenderer : Component
    {
    }

    public class SkinnedMeshRenderer : Component
    {
        public Mesh sharedMesh;
    }

    public class Collider : Component
    {
    }

    public class Rigidbody : Component
    {
    }

    [System.Serializable]
    public class AnimatorControllerParameter
    {
        public string name;
        public int nameHash => Animator.StringToHash(name);
    }

    public class Animator : Behaviour
    {
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        private readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();

        public static int StringToHash(string name)
        {
            // FNV-1a: the same number for the same name on every run.
            uint hash = 2166136261;
            foreach (char c in name)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }

        /// <summary>
        /// Any id is kept, even one that matches no entry in parameters, while Unity warns that the
        /// parameter does not exist.
        /// </summary>
        public void SetBool(int id, bool value) => _bools[id] = value;
    }

    public enum TextureFormat { RGBA32 = 4 }

    public enum FilterMode { Bilinear }

    public class Texture2D : Object
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            _pixels = new Color[width * height];
        }

        public int width { get; }
        public FilterMode filterMode { get; set; }

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;

        /// <summary>
        /// Empty here, while Unity's Apply uploads the set pixels to the GPU.
        /// </summary>
        public void Apply()
        {
        }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// Texture, rect and pivot are ignored here, while Unity cuts the sprite from that rect of
        /// the texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { name = "Sprite" };
    }

    public class Font : Object
    {
    }

    public enum KeyCode
    {
        None = 0, Return = 13, Escape = 27, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    }

    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }

    public enum HorizontalWrapMode { Wrap }

    public enum VerticalWrapMode { Truncate }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in _listeners.ToArray())
            {
                call();
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public Color color { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool raycastTarget { get; set; } = true;
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
        public bool interactable { get; set; } = true;
    }
}
