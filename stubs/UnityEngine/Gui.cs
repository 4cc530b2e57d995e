// Stand-in for the Unity engine API (not Unity): IMGUI that draws nothing but records each frame's labels, textures,
// buttons and fields (text and rect on screen), and answers the input script's clicks, typing and mouse.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum EventType { KeyDown = 4, Repaint = 7, Used = 12 }

    // One OnGUI pass a frame: a KeyDown event when a key went down this frame, else Repaint.
    public sealed class Event
    {
        public static Event current { get; internal set; } = new Event { type = EventType.Repaint };
        public EventType type;
        public KeyCode keyCode;
        // The pointer in the coordinates of the current GUI.matrix.
        public Vector2 mousePosition
        {
            get
            {
                Vector3 p = GUI.matrix.inverse.MultiplyPoint3x4(new Vector3(Input.pointer.x, Input.pointer.y, 0f));
                return new Vector2(p.x, p.y);
            }
        }
        public void Use() { type = EventType.Used; }
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class RectOffset
    {
        internal int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyle
    {
        public static GUIStyle none { get; } = new GUIStyle();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool richText = true, wordWrap;
        public RectOffset padding = new RectOffset(), margin = new RectOffset();
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            richText = other.richText; wordWrap = other.wordWrap;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public class GUIContent
    {
        public static GUIContent none { get; } = new GUIContent();
        internal string text = "";
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { wordWrap = true }, textField = new GUIStyle();
    }

    public static class GUIUtility
    {
        // Rotates what follows around the pivot, given in the coordinates of the current GUI.matrix.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 p = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            GUI.matrix = GUI.matrix * Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one);
        }
    }

    public static class GUI
    {
        static List<(string kind, string text, Rect rect)> frame = new List<(string kind, string text, Rect rect)>();
        // The captions of the frame's clickable controls, in order: a button's text (or the labels drawn inside it),
        // a text field's label (the last label drawn before it).
        static List<string> controls = new List<string>(), lastControls = new List<string>();
        static string lastLabel = "", target, loose;
        static int targetNth, targetSeen, fields, focus = -1;

        public static Color color = Color.white;
        public static bool enabled = true;
        public static int depth;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        // What the last complete frame drew: kind (Label, Texture, Button, TextField, Slider), text and rect on screen.
        public static IReadOnlyList<(string kind, string text, Rect rect)> Drawn { get; private set; } = new List<(string kind, string text, Rect rect)>();

        public static void Label(Rect position, string text, GUIStyle style) { Record("Label", text, position); lastLabel = text; }

        public static void DrawTexture(Rect position, Texture image) { Record("Texture", image ? image.name : "", position); }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            string text = content.text;
            if (text.Length == 0)
            {
                Rect r = OnScreen(position);
                var inside = new List<string>();
                foreach (var d in frame)
                    if (d.kind == "Label" && d.text.Length > 0 && r.Contains(new Vector2(d.rect.x + d.rect.width / 2f, d.rect.y + d.rect.height / 2f))) inside.Add(d.text);
                text = string.Join(" ", inside);
            }
            Record("Button", text, position);
            return Pressed(text, position);
        }

        // Typing goes to the focused field: the one clicked, or the first one drawn when none is focused.
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = fields++;
            if (Pressed(lastLabel, position)) focus = id;
            string typed = InputFeed.typed;
            if (focus < 0 && typed.Length > 0 && target == null && loose == null) focus = id;
            if (focus == id && enabled && typed.Length > 0)
            {
                text = (text ?? "") + typed;
                if (text.Length > maxLength) text = text.Substring(0, maxLength);
                InputFeed.typed = "";
            }
            Record("TextField", text, position);
            return text;
        }

        // Follows the pointer while the left mouse button is held over it.
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            Vector2 p = Event.current.mousePosition;
            if (enabled && Input.GetKey(KeyCode.Mouse0) && position.Contains(p)) value = Mathf.Lerp(leftValue, rightValue, (p.x - position.x) / position.width);
            Record("Slider", value.ToString("0.###", CultureInfo.InvariantCulture), position);
            return value;
        }

        // A click of the input script pressing this control, or the left mouse button going down over it.
        static bool Pressed(string caption, Rect position)
        {
            controls.Add(caption);
            bool hit = false;
            if (target != null && caption == target && targetSeen++ == targetNth) { target = null; hit = true; }
            else if (loose != null && caption.Contains(loose)) { loose = null; hit = true; }
            return enabled && (hit || Input.GetMouseButtonDown(0) && position.Contains(Event.current.mousePosition));
        }

        static Rect OnScreen(Rect r)
        {
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                Vector3 p = matrix.MultiplyPoint3x4(new Vector3(i % 2 == 0 ? r.x : r.x + r.width, i < 2 ? r.y : r.y + r.height, 0f));
                x0 = Mathf.Min(x0, p.x); y0 = Mathf.Min(y0, p.y); x1 = Mathf.Max(x1, p.x); y1 = Mathf.Max(y1, p.y);
            }
            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }

        static void Record(string kind, string text, Rect position) { frame.Add((kind, text ?? "", OnScreen(position))); }

        // Called by the frame loop before the OnGUI calls: a fresh event, GUI state reset, and the queued click resolved
        // against the last frame's controls (the one whose caption equals it, else the first that contains it).
        internal static void BeginFrame()
        {
            color = Color.white; enabled = true; matrix = Matrix4x4.identity;
            KeyCode key = Input.KeyDownThisFrame();
            Event.current = new Event { type = key != KeyCode.None ? EventType.KeyDown : EventType.Repaint, keyCode = key };
            lastLabel = ""; fields = 0; targetSeen = 0; target = loose = null;
            if (InputFeed.clicks.Count == 0) return;
            string caption = InputFeed.clicks.Dequeue();
            int at = lastControls.IndexOf(caption);
            if (at < 0) at = lastControls.FindIndex(c => c.Contains(caption));
            if (at < 0) { loose = caption; return; }
            target = lastControls[at]; targetNth = 0;
            for (int i = 0; i < at; i++) if (lastControls[i] == target) targetNth++;
        }

        // Called by the frame loop after the OnGUI calls: this frame becomes Drawn; unclaimed typing is lost.
        internal static void EndFrame()
        {
            Drawn = frame; frame = new List<(string kind, string text, Rect rect)>();
            lastControls = controls; controls = new List<string>();
            if (fields == 0) focus = -1;
            InputFeed.typed = "";
        }
    }
}
