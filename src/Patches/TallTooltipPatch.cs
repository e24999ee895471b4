/*
 * Postfix on UITooltip.LateUpdate that makes the single active tooltip scrollable when its text is
 * taller than the screen. A TallTooltipState component on the tooltip object keeps the full text,
 * the line layout and the current first line. Measure rebuilds that layout whenever new text or a
 * new screen height appears, and Apply writes the visible slice back into the TMP text and sizes
 * the scroll area. The slice last written is compared with the live text each frame to detect when
 * the game replaced it. The mouse wheel then moves the first line, and PinToTop keeps the panel at
 * the top edge.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NullReferenceFix.Patches;

// A tooltip taller than the screen shows only the lines that fit, scrolls with the mouse wheel and is
// pinned to the top of the screen.
[HarmonyPatch(typeof(UITooltip), "LateUpdate")]
public static class UITooltip_LateUpdate_TallTooltip_Patch
{
    /// <summary>
    /// Only the sign of the wheel delta is used, so each frame with wheel input moves exactly three
    /// lines.
    /// </summary>
    private const int LinesPerWheelNotch = 3;

    private static readonly FieldInfo? CurrentField = AccessTools.Field(typeof(UITooltip), "m_current");
    private static readonly FieldInfo? TooltipField = AccessTools.Field(typeof(UITooltip), "m_tooltip");
    /// <summary>
    /// Group 1 holds the closing slash, group 2 the tag name and group 3 an optional value.
    /// OpenTags relies on this layout.
    /// </summary>
    private static readonly Regex TagRegex = new("<(/?)(color|b|i|u|s|size|mark|sup|sub|alpha)(=[^>]*)?>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// A shared buffer that PinToTop reuses, so no array is allocated each frame.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];

    /// <summary>
    /// LateUpdate runs on every UITooltip, so the two static fields are read by reflection only
    /// once per frame.
    /// </summary>
    private static int _cachedFrame = -1;
    private static UITooltip? _current;
    private static GameObject? _tooltip;
    private static bool _errorLogged;

    private static void Postfix(UITooltip __instance)
    {
        try
        {
            if (_cachedFrame != Time.frameCount)
            {
                _cachedFrame = Time.frameCount;
                _current = CurrentField?.GetValue(null) as UITooltip;
                _tooltip = TooltipField?.GetValue(null) as GameObject;
            }

            // Only the instance that currently owns the shared tooltip object goes on.
            if (_current != __instance)
                return;

            GameObject? tooltip = _tooltip;
            if (tooltip == null || !tooltip.activeSelf || tooltip.transform.childCount == 0)
                return;

            RectTransform? panel = tooltip.transform.GetChild(0) as RectTransform;
            if (panel == null)
                return;

            TallTooltipState state = tooltip.GetComponent<TallTooltipState>();
            if (state == null)
                state = tooltip.AddComponent<TallTooltipState>();

            // Looked up once per tooltip object, by a depth-first search for a child named "Text".
            if (state.Text == null)
            {
                Transform? textTransform = FindChildByName(panel, "Text");
                state.Text = textTransform != null ? textTransform.GetComponent<TMP_Text>() : null;
            }

            TMP_Text? text = state.Text;
            if (text == null)
                return;

            string current = text.text;
            bool screenChanged = state.ScreenHeight != Screen.height;
            // Unchanged text and screen height skip remeasuring. When the game rewrites the same
            // full text, it still differs from the shown slice but equals Full, so only Apply runs
            // and the scroll position is kept.
            if (current != state.Shown || screenChanged)
            {
                if (current != state.Full || screenChanged)
                {
                    // When only the screen changed, the live text is the slice last shown, so the
                    // full text is measured again.
                    if (state.Active && current == state.Shown)
                        current = state.Full!;
                    state.ScreenHeight = Screen.height;
                    state.FirstLine = 0;
                    // The text fits. Storing it as Shown stops the next frames from measuring it
                    // again.
                    if (!Measure(panel, text, current, state))
                    {
                        state.Active = false;
                        state.Full = null;
                        text.text = current;
                        state.Shown = current;
                        return;
                    }
                }

                Apply(panel, text, state);
            }
            else if (!state.Active)
            {
                // The tooltip fits and is unchanged, so there is no scrolling or pinning.
                return;
            }

            float scroll = Input.mouseScrollDelta.y;
            if (scroll != 0f)
            {
                // Example: FirstLine 5 with the wheel up (+1) becomes 2; with the wheel down (−1)
                // it becomes 8, clamped to MaxFirstLine.
                int firstLine = Mathf.Clamp(state.FirstLine - Math.Sign(scroll) * LinesPerWheelNotch, 0, state.MaxFirstLine);
                if (firstLine != state.FirstLine)
                {
                    state.FirstLine = firstLine;
                    Apply(panel, text, state);
                }
            }

            PinToTop(tooltip.transform, panel);
        }
        catch (Exception e)
        {
            // Only the first exception is logged; later failures skip the frame silently.
            if (!_errorLogged)
            {
                _errorLogged = true;
                NullReferenceFixPlugin.NullReferenceFixLogger.LogWarning("[NullFix] Tall tooltip scroll skipped: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }

    // Returns false when the full text fits on screen; otherwise stores the line layout in the state.
    private static bool Measure(RectTransform panel, TMP_Text text, string full, TallTooltipState state)
    {
        // Screen.height / scale gives the screen height in the panel's local units.
        float scale = panel.lossyScale.y;
        if (scale <= 0f || string.IsNullOrEmpty(full))
            return false;

        LayoutRebuilder.ForceRebuildLayoutImmediate(panel);
        RectTransform block = GetTextBlock(text);
        // Chrome is everything in the panel besides the text block, such as padding and other
        // children.
        float chrome = Mathf.Max(0f, panel.rect.height - block.rect.height);
        float width = text.rectTransform.rect.width;
        float preferredHeight = text.GetPreferredValues(full, width, 0f).y;
        // Example: a screen of 1080 at scale 1.5 is 720 units. With chrome 120, available is 600,
        // and the text fits while 120 + preferred ≤ 720.5.
        float available = Screen.height / scale - chrome;
        if (chrome + preferredHeight <= Screen.height / scale + 0.5f || available <= 0f)
            return false;

        TMP_TextInfo info = text.GetTextInfo(full);
        if (info == null || info.lineCount < 2)
            return false;

        int lineCount = info.lineCount;
        int[] lineStarts = new int[lineCount + 1];
        float[] lineHeights = new float[lineCount];
        for (int i = 0; i < lineCount; i++)
        {
            // characterInfo[].index points into the source string, which includes the rich-text
            // tags, so substrings of full keep every tag.
            lineStarts[i] = info.characterInfo[info.lineInfo[i].firstCharacterIndex].index;
            lineHeights[i] = info.lineInfo[i].lineHeight;
        }
        // Sentinel entry, so line i always spans lineStarts[i] to lineStarts[i + 1].
        lineStarts[lineCount] = full.Length;

        float tailHeight = 0f;
        int maxFirstLine = lineCount - 1;
        // Walks back from the last line while the tail still fits. Example: 30-unit lines and 100
        // available give a tail of 3 lines (90), so maxFirstLine = lineCount − 3.
        for (int i = lineCount - 1; i >= 0; i--)
        {
            tailHeight += lineHeights[i];
            if (tailHeight > available)
                break;
            maxFirstLine = i;
        }

        if (maxFirstLine <= 0)
            return false;

        state.Full = full;
        state.LineStarts = lineStarts;
        state.LineHeights = lineHeights;
        state.Available = available;
        state.MaxFirstLine = maxFirstLine;
        state.Active = true;
        return true;
    }

    // Shows the lines from FirstLine that fit, reopening any rich-text tags still open before them.
    private static void Apply(RectTransform panel, TMP_Text text, TallTooltipState state)
    {
        int[] lineStarts = state.LineStarts;
        float[] lineHeights = state.LineHeights;
        string full = state.Full!;
        int lineCount = lineHeights.Length;
        int first = Mathf.Clamp(state.FirstLine, 0, state.MaxFirstLine);

        float height = 0f;
        int end = first;
        // Lines are added while their total height fits. At least one line is always shown, even
        // if it alone is taller than Available.
        while (end < lineCount && height + lineHeights[end] <= state.Available)
        {
            height += lineHeights[end];
            end++;
        }
        if (end <= first)
            end = Mathf.Min(first + 1, lineCount);

        // Tags opened before the first shown line are put back in front. Example:
        // "<color=red>A\nB" with first = 1 shows "<color=red>B".
        string shown = OpenTags(full.Substring(0, lineStarts[first])) + full.Substring(lineStarts[first], lineStarts[end] - lineStarts[first]);
        text.text = shown;
        state.Shown = shown;
        // The scroll block is sized to the slice's height, capped at Available.
        SetBlockHeight(text, Mathf.Min(text.GetPreferredValues(shown, text.rectTransform.rect.width, 0f).y, state.Available));
        LayoutRebuilder.ForceRebuildLayoutImmediate(panel);
    }

    private static Transform? FindChildByName(Transform parent, string name)
    {
        foreach (Transform child in parent)
        {
            if (child.name == name)
                return child;
            Transform? found = FindChildByName(child, name);
            if (found != null)
                return found;
        }

        return null;
    }

    private static RectTransform GetTextBlock(TMP_Text text)
    {
        ScrollRect scrollRect = text.GetComponentInParent<ScrollRect>();
        // Uses the enclosing ScrollRect as the text block when there is one, so the chrome
        // excludes the whole scroll area.
        return scrollRect != null ? (RectTransform)scrollRect.transform : text.rectTransform;
    }

    private static void SetBlockHeight(TMP_Text text, float height)
    {
        // Does nothing unless an enclosing ScrollRect carries a LayoutElement.
        ScrollRect scrollRect = text.GetComponentInParent<ScrollRect>();
        if (scrollRect == null)
            return;
        LayoutElement layout = scrollRect.GetComponent<LayoutElement>();
        if (layout == null)
            return;
        layout.minHeight = height;
        layout.preferredHeight = height;
    }

    // Moves the tooltip so the panel's top edge sits at the top of the screen and the panel stays inside it
    // horizontally.
    private static void PinToTop(Transform root, RectTransform panel)
    {
        panel.GetWorldCorners(Corners);
        // World corners run bottom-left, top-left, top-right, bottom-right, so [0].x is the left
        // edge, [2].x the right edge and [1].y the top.
        float width = Corners[2].x - Corners[0].x;
        float dx = 0f;
        if (Corners[0].x + width > Screen.width)
            dx = Screen.width - width - Corners[0].x;
        // This runs after the right-edge check, so for a panel wider than the screen the left edge
        // wins and is set to 0.
        if (Corners[0].x + dx < 0f)
            dx = -Corners[0].x;
        // Shifts the whole tooltip root so the panel's top edge lands at Screen.height.
        float dy = Screen.height - Corners[1].y;
        root.position += new Vector3(dx, dy, 0f);
    }

    // Returns the rich-text opening tags that are still open at the end of the given text.
    private static string OpenTags(string text)
    {
        // List of tags still open, in the order they were opened.
        List<(string name, string tag)> open = new();
        foreach (Match match in TagRegex.Matches(text))
        {
            string name = match.Groups[2].Value.ToLowerInvariant();
            if (match.Groups[1].Value.Length == 0)
            {
                open.Add((name, match.Value));
            }
            else
            {
                // A closing tag removes the latest open tag of the same name; unmatched closing
                // tags are ignored. Example: "<b><color=red>x</color>" returns "<b>".
                int index = open.FindLastIndex(t => t.name == name);
                if (index >= 0)
                    open.RemoveAt(index);
            }
        }

        return string.Concat(open.ConvertAll(t => t.tag));
    }
}

/// <summary>
/// Per-tooltip state added to the tooltip object. Full is the tall text last measured (null once a
/// text fits), Shown the text last written, LineStarts has one more entry than LineHeights,
/// Available is in panel units, and a change in ScreenHeight forces a new measure.
/// </summary>
public class TallTooltipState : MonoBehaviour
{
    public TMP_Text? Text;
    public string? Full;
    public string? Shown;
    public int[] LineStarts = null!;
    public float[] LineHeights = null!;
    public float Available;
    public int FirstLine;
    public int MaxFirstLine;
    public int ScreenHeight;
    public bool Active;
}
