// Stand-in for the Unity engine (not the real library): only what the plug-in calls, written from its calls.
// Camera (simple real projection), Light, Canvas and UI components holding what they are given.
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        /// <summary>
        /// In Unity, pixelWidth and pixelHeight are read-only and follow the screen size and the
        /// camera's viewport rect. In this stub they are plain fields that stay at 1920 by 1080
        /// unless code sets them. Both WorldToScreenPoint and ScreenPointToLocalPointInRectangle
        /// use them to find the screen centre and the focal length.
        /// </summary>
        public int pixelWidth = 1920, pixelHeight = 1080;
        // The first enabled camera tagged MainCamera.
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.tag == "MainCamera");
        // Perspective projection: x, y in pixels from the bottom-left, z the depth in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = transform.InverseTransformPoint(position);
            float f = pixelHeight * 0.5f / (float)System.Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Mathf.Approximately(p.z, 0f) ? 1e-5f : p.z;
            return new Vector3(pixelWidth * 0.5f + p.x * f / z, pixelHeight * 0.5f + p.y * f / z, p.z);
        }
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public int sortingOrder;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f), anchoredPosition;
        static Vector2 Mul(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        // Size from the parent rect and the anchors, placed around the pivot.
        public Rect rect
        {
            get
            {
                Vector2 parentSize = parent is RectTransform pr ? new Vector2(pr.rect.width, pr.rect.height) : Vector2.zero;
                Vector2 size = sizeDelta + Mul(parentSize, anchorMax - anchorMin);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Mul(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Mul(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Mul(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Mul(d, pivot); }
        }
    }

    public static class RectTransformUtility
    {
        // Overlay canvases (no camera) take the screen point as it is; otherwise the point is cast from the camera onto the rect's plane.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Vector3 world = new Vector3(screenPoint.x, screenPoint.y, 0f);
            if (cam)
            {
                float f = cam.pixelHeight * 0.5f / (float)System.Math.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
                Vector3 dir = cam.transform.TransformDirection(new Vector3(screenPoint.x - cam.pixelWidth * 0.5f, screenPoint.y - cam.pixelHeight * 0.5f, f));
                Vector3 n = rect.forward, o = cam.transform.position;
                float den = Vector3.Dot(dir, n);
                if (Mathf.Approximately(den, 0f)) return false;
                float t = Vector3.Dot(rect.position - o, n) / den;
                if (t < 0f) return false;
                world = o + dir * t;
            }
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic { }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514, Right = 516 }

    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f, characterSpacing;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
