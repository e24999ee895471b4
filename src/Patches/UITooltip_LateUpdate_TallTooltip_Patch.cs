using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NullReferenceFix.Patches;

// When a hover tooltip's text is taller than the screen, the text is cut at a line boundary: the
// head stays in the tooltip panel and the rest goes into a copy of the panel placed to its right,
// and both are moved to fit on screen. Rich-text tags still open at the cut are reopened at the
// start of the second column.
[HarmonyPatch(typeof(UITooltip), "LateUpdate")]
public static class UITooltip_LateUpdate_TallTooltip_Patch
{
	private static readonly FieldInfo CurrentField = AccessTools.Field(typeof(UITooltip), "m_current");
	private static readonly FieldInfo TooltipField = AccessTools.Field(typeof(UITooltip), "m_tooltip");

	private const float ColumnGap = 6f;
	private const string Column2Name = "NullFix_TallTooltipColumn2";

	private static UITooltip? _current;
	private static GameObject? _tooltip;
	private static int _cachedFrame = -1;

	// Rich-text tags tracked across the cut, so the ones still open there are reopened in the tail.
	private static readonly Regex TagRegex = new(
		@"<(/?)(color|b|i|u|s|size|mark|sup|sub|alpha)(=[^>]*)?>",
		RegexOptions.IgnoreCase | RegexOptions.Compiled);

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

			if (_current != __instance) return;

			GameObject? tooltip = _tooltip;
			if (tooltip == null || !tooltip.activeSelf || tooltip.transform.childCount == 0) return;

			RectTransform? panel = tooltip.transform.GetChild(0) as RectTransform;
			if (panel == null) return;

			TallTooltipState state = tooltip.GetComponent<TallTooltipState>();
			if (state == null) state = tooltip.AddComponent<TallTooltipState>();

			if (state.Text == null)
			{
				Transform? textTransform = FindChildByName(panel, "Text");
				state.Text = textTransform != null ? textTransform.GetComponent<TMP_Text>() : null;
			}

			TMP_Text? text = state.Text;
			if (text == null) return;

			string full = text.text;
			if (full == state.Seen && state.ScreenHeight == Screen.height)
			{
				if (state.Split) Place(tooltip.transform, panel, state);
				return;
			}

			// After a screen change the live text is the head last shown, so the whole text is split again.
			if (state.Split && full == state.Seen) text.text = full = state.Full!;
			state.Seen = full;
			state.ScreenHeight = Screen.height;

			if (!TrySplit(tooltip.transform, panel, text, full, state))
			{
				state.Split = false;
				if (state.Column2 != null) state.Column2.gameObject.SetActive(false);
				return;
			}

			state.Split = true;
			Place(tooltip.transform, panel, state);
		}
		catch (System.Exception ex)
		{
			if (!_errorLogged)
			{
				_errorLogged = true;
				NullReferenceFixPlugin.NullReferenceFixLogger.LogWarning(
					$"[NullFix] Tall tooltip split skipped: {ex.GetType().Name}: {ex.Message}");
			}
		}
	}

	// Returns false when the text fits on screen or no usable cut exists.
	private static bool TrySplit(Transform root, RectTransform panel, TMP_Text text, string full, TallTooltipState state)
	{
		// Heights are compared in the panel's local units, so screen pixels are divided by its scale.
		float scale = panel.lossyScale.y;
		if (scale <= 0f || string.IsNullOrEmpty(full)) return false;

		LayoutRebuilder.ForceRebuildLayoutImmediate(panel);

		RectTransform textBlock = GetTextBlock(text); // the ScrollRect when present
		float chrome = Mathf.Max(0f, panel.rect.height - textBlock.rect.height);
		float width = text.rectTransform.rect.width;
		float fullNatural = text.GetPreferredValues(full, width, 0f).y;

		float capacity = Screen.height / scale - chrome; // height the body may occupy
		if (chrome + fullNatural <= Screen.height / scale + 0.5f || capacity <= 0f) return false;

		// Split line: the first line that no longer fits the capacity (at least line 1).
		TMP_TextInfo? info = text.GetTextInfo(full);
		if (info == null || info.lineCount < 2) return false;

		float used = 0f;
		int line = info.lineCount;
		for (int i = 0; i < info.lineCount; i++)
		{
			used += info.lineInfo[i].lineHeight;
			if (used > capacity)
			{
				line = Mathf.Max(i, 1);
				break;
			}
		}

		if (line >= info.lineCount) return false;

		int cut = info.characterInfo[info.lineInfo[line].firstCharacterIndex].index;
		if (cut <= 0 || cut >= full.Length) return false;

		string head = full.Substring(0, cut);
		string tail = OpenTags(head) + full.Substring(cut);
		state.Full = full;

		RectTransform column2 = EnsureColumn2(root, panel, state);
		TMP_Text text2 = state.Text2!;
		text2.text = tail;
		text.text = head;
		state.Seen = head;

		SetBlockHeight(text, Mathf.Min(text.GetPreferredValues(head, width, 0f).y, capacity));
		SetBlockHeight(text2, text2.GetPreferredValues(tail, text2.rectTransform.rect.width, 0f).y);

		LayoutRebuilder.ForceRebuildLayoutImmediate(panel);
		LayoutRebuilder.ForceRebuildLayoutImmediate(column2);
		column2.gameObject.SetActive(true);
		return true;
	}

	private static bool _errorLogged;

	private static RectTransform EnsureColumn2(Transform root, RectTransform panel, TallTooltipState state)
	{
		if (state.Column2 != null && state.Text2 != null) return state.Column2;

		GameObject copy = Object.Instantiate(panel.gameObject, root, false);
		copy.name = Column2Name;

		// The second column shows only the tail text, so the copied topic is hidden.
		Transform? topic = FindChildByName(copy.transform, "Topic");
		if (topic != null) topic.gameObject.SetActive(false);

		Transform? textTransform = FindChildByName(copy.transform, "Text");
		state.Column2 = (RectTransform)copy.transform;
		state.Text2 = textTransform != null ? textTransform.GetComponent<TMP_Text>() : null;
		if (state.Text2 == null) throw new System.InvalidOperationException("tooltip panel has no 'Text' TMP_Text to clone");

		return state.Column2;
	}

	private static Transform? FindChildByName(Transform parent, string name)
	{
		foreach (Transform child in parent)
		{
			if (child.name == name) return child;
			Transform? found = FindChildByName(child, name);
			if (found != null) return found;
		}

		return null;
	}

	// The block the panel sizes itself by: the enclosing ScrollRect when there is one, else the text itself.
	private static RectTransform GetTextBlock(TMP_Text text)
	{
		ScrollRect? scrollRect = text.GetComponentInParent<ScrollRect>();
		return scrollRect != null ? (RectTransform)scrollRect.transform : text.rectTransform;
	}

	private static void SetBlockHeight(TMP_Text text, float height)
	{
		ScrollRect? scrollRect = text.GetComponentInParent<ScrollRect>();
		if (scrollRect == null) return;

		LayoutElement element = scrollRect.GetComponent<LayoutElement>();
		if (element == null) return;

		element.minHeight = height;
		element.preferredHeight = height;
	}

	// Both columns are shifted to stay inside the screen horizontally, the panel's top edge is moved
	// onto the screen's top edge, and the second column is placed to the right of the panel with its
	// bottom edge on the panel's bottom edge.
	private static readonly Vector3[] Corners = new Vector3[4];
	private static readonly Vector3[] Corners2 = new Vector3[4];

	private static void Place(Transform root, RectTransform panel, TallTooltipState state)
	{
		RectTransform? column2 = state.Column2;
		if (column2 == null) return;

		panel.GetWorldCorners(Corners);
		column2.GetWorldCorners(Corners2);

		float width1 = Corners[2].x - Corners[0].x;
		float width2 = Corners2[2].x - Corners2[0].x;
		float totalWidth = width1 + ColumnGap + width2;

		float shiftX = 0f;
		if (Corners[0].x + totalWidth > Screen.width) shiftX = Screen.width - totalWidth - Corners[0].x;
		if (Corners[0].x + shiftX < 0f) shiftX = -Corners[0].x;

		float shiftY = Screen.height - Corners[1].y; // distance from the panel's top edge to the screen's top
		root.position += new Vector3(shiftX, shiftY, 0f);
		column2.GetWorldCorners(Corners2); // the second column moved with the root

		// Derived from the panel's own post-move corners, so the gap holds after the shift above.
		float left = Corners[2].x + shiftX + ColumnGap;
		float bottom = Corners[0].y + shiftY; // the panel's bottom edge after the move
		column2.position += new Vector3(left - Corners2[0].x, bottom - Corners2[0].y, 0f);
	}

	/// <summary>Open tags left behind at the cut, in order, to reopen at the start of the tail.</summary>
	private static string OpenTags(string text)
	{
		var stack = new System.Collections.Generic.List<(string Name, string Full)>();
		foreach (Match match in TagRegex.Matches(text))
		{
			string name = match.Groups[2].Value.ToLowerInvariant();
			if (match.Groups[1].Value.Length == 0)
			{
				stack.Add((name, match.Value));
				continue;
			}

			int open = stack.FindLastIndex(t => t.Name == name);
			if (open >= 0) stack.RemoveAt(open);
		}

		var sb = new StringBuilder();
		foreach (var (_, full) in stack) sb.Append(full);
		return sb.ToString();
	}
}

/// <summary>State kept per tooltip object, so repeat hover passes skip the transform search.</summary>
public class TallTooltipState : MonoBehaviour
{
	public TMP_Text? Text;
	public TMP_Text? Text2;
	public RectTransform? Column2;
	public string? Seen;
	public string? Full;
	public int ScreenHeight;
	public bool Split;
}
