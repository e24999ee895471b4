// Stand-in for Unity's UI layout (ScrollRect, LayoutElement, LayoutRebuilder) and for TextMeshPro. Text is
// laid out plainly: no wrapping, each '\n' ends a line, every line has one height and every visible
// character one width, and rich-text tags <...> take no characters.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine.UI
{
    public class ScrollRect : MonoBehaviour { }

    public class LayoutElement : MonoBehaviour
    {
        public float minHeight = -1f;
        public float preferredHeight = -1f;
    }

    public static class LayoutRebuilder
    {
        // Stacks the active children top to bottom and sizes the root to them.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            // Unity lays out only through the layout group and fitter components on the root. Here
            // every root is stacked this way, with no spacing or padding.
            List<(RectTransform child, float height)> rows = new List<(RectTransform, float)>();
            foreach (Transform node in layoutRoot)
                if (node is RectTransform child && child.gameObject.activeSelf)
                    rows.Add((child, HeightOf(child)));

            float total = rows.Sum(row => row.height);
            layoutRoot.sizeDelta = new Vector2(layoutRoot.sizeDelta.x, total);
            float top = (1f - layoutRoot.pivot.y) * total;
            foreach ((RectTransform child, float height) in rows)
            {
                child.sizeDelta = new Vector2(child.sizeDelta.x, height);
                child.localPosition = new Vector3(child.localPosition.x, top - (1f - child.pivot.y) * height, 0f);
                top -= height;
            }
        }

        // A LayoutElement's preferred height, else the preferred height of the text, else the child's own.
        private static float HeightOf(RectTransform child)
        {
            LayoutElement layout = child.GetComponent<LayoutElement>();
            if (layout != null && layout.preferredHeight >= 0f) return Mathf.Max(layout.minHeight, layout.preferredHeight);
            TMPro.TMP_Text text = child.gameObject.GetComponentsInChildren<TMPro.TMP_Text>().FirstOrDefault();
            return text != null ? text.GetPreferredValues(text.text, text.rectTransform.rect.width, 0f).y : child.rect.height;
        }
    }
}

namespace TMPro
{
    public class TMP_FontAsset : Object { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
        public static List<TMP_FontAsset> fallbackFontAssets { get; set; } = new List<TMP_FontAsset>();
    }

    public struct TMP_CharacterInfo
    {
        public int index;
    }

    public struct TMP_LineInfo
    {
        public int firstCharacterIndex;
        public int characterCount;
        public float lineHeight;
    }

    public class TMP_TextInfo
    {
        public TMP_CharacterInfo[] characterInfo;
        public TMP_LineInfo[] lineInfo;
        public int lineCount;
    }

    public abstract class TMP_Text : MonoBehaviour
    {
        private const float LineHeight = 20f;
        private const float CharacterWidth = 10f;

        public TMP_FontAsset font { get; set; }
        public string text { get; set; } = "";
        public RectTransform rectTransform => (RectTransform)transform;

        protected void Awake() => LoadFontAsset();
        protected abstract void LoadFontAsset();

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            // The width and height arguments are ignored, where TextMeshPro can wrap the text to
            // the width it is given.
            TMP_TextInfo info = GetTextInfo(text);
            int widest = info.lineInfo.Select(line => line.characterCount).DefaultIfEmpty(0).Max();
            return new Vector2(widest * CharacterWidth, info.lineCount * LineHeight);
        }

        public TMP_TextInfo GetTextInfo(string text)
        {
            List<TMP_CharacterInfo> characters = new List<TMP_CharacterInfo>();
            List<TMP_LineInfo> lines = new List<TMP_LineInfo>();
            bool lineStart = true;
            for (int i = 0; i < text.Length; i++)
            {
                // Any span from < to the next > is dropped, where TextMeshPro shows a tag it does
                // not recognise as plain text.
                int close = text[i] == '<' ? text.IndexOf('>', i) : -1;
                if (close > 0)
                {
                    i = close;
                    continue;
                }
                if (lineStart) lines.Add(new TMP_LineInfo { firstCharacterIndex = characters.Count, lineHeight = LineHeight });
                characters.Add(new TMP_CharacterInfo { index = i });
                TMP_LineInfo line = lines[lines.Count - 1];
                line.characterCount++;
                lines[lines.Count - 1] = line;
                lineStart = text[i] == '\n';
            }
            return new TMP_TextInfo { characterInfo = characters.ToArray(), lineInfo = lines.ToArray(), lineCount = lines.Count };
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        protected override void LoadFontAsset()
        {
            if (font == null) Debug.LogWarning($"Can't generate the mesh: no font asset is assigned to {name}.");
        }
    }

    public class TextMeshPro : TMP_Text
    {
        protected override void LoadFontAsset()
        {
            if (font == null) Debug.LogWarning($"Can't generate the mesh: no font asset is assigned to {name}.");
        }
    }
}
