/*
 * Checks how UITooltip handles text taller than the screen: it shows only the lines that fit,
 * scrolls them with the mouse wheel and pins the panel to the screen edge. The scroll position is
 * kept only while the text and screen height stay the same. Tests set the static Screen and Input
 * values and restore the height at the end.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace NullReferenceFix.Tests;

[Collection("Game")]
public class TooltipTests
{
    // A hundred lines of 20 units under a one-line topic; the color tag is never closed.
    private static readonly string Full = "<color=red>" + string.Join("\n", Enumerable.Range(0, 100).Select(i => "Line " + i));

    private static string Slice(int first, int count) =>
        "<color=red>" + string.Join("\n", Enumerable.Range(first, count).Select(i => "Line " + i)) + (first + count < 100 ? "\n" : "");

    private static GameObject Tooltip => (GameObject)GameFixture.Field(typeof(UITooltip), "m_tooltip")!;
    private static RectTransform Panel => (RectTransform)Tooltip.transform.GetChild(0);
    private static string Shown => Panel.GetChild(1).GetChild(0).GetComponent<TMP_Text>().text;

    private static UITooltip Hover(string text)
    {
        UITooltip element = new GameObject("Item").AddComponent<UITooltip>();
        element.Set("Topic", text);
        element.OnHoverStart();
        GameFixture.Run(1f);
        return element;
    }

    private static void Wheel(float step)
    {
        // The delta lasts for one frame and is then reset, so later frames do not scroll further.
        Input.mouseScrollDelta = new Vector2(0f, step);
        GameFixture.Run(1f);
        Input.mouseScrollDelta = default;
    }

    [Fact]
    public void TallTooltipShowsTheLinesThatFitScrollsAndIsPinnedToTheTop()
    {
        Screen.height = 620;
        Input.mousePosition = new Vector3(1800f, 300f, 0f);
        Hover(Full);

        Assert.Equal(Slice(0, 30), Shown);
        // At a height of 620, 30 lines of 20 units give the 600 the body is sized to. The panel's
        // top sits at the screen top and its right edge at 1920, though the mouse is at x 1800.
        Assert.Equal(600f, Panel.GetChild(1).GetComponent<LayoutElement>().preferredHeight);
        Vector3[] corners = new Vector3[4];
        Panel.GetWorldCorners(corners);
        Assert.Equal(620f, corners[1].y);
        Assert.Equal(1920f, corners[2].x);

        Wheel(-1f);
        Assert.Equal(Slice(3, 30), Shown);
        Wheel(1f);
        Assert.Equal(Slice(0, 30), Shown);
        for (int i = 0; i < 30; i++) Wheel(-1f);
        Assert.Equal(Slice(70, 30), Shown);
        Screen.height = 1080;
    }

    [Fact]
    public void ScrollKeepsItsLineForTheSameTextAndMeasuresAgainOtherwise()
    {
        Screen.height = 620;
        Input.mousePosition = new Vector3(100f, 300f, 0f);
        UITooltip element = Hover("Short\nText");
        element.Set("Topic", Full);
        Wheel(-1f);
        element.Set("Topic", Full);
        GameFixture.Run(1f);
        Assert.Equal(Slice(3, 30), Shown);

        // A lower screen fits 20 lines, and the view starts again from the top.
        Screen.height = 420;
        GameFixture.Run(1f);
        Assert.Equal(Slice(0, 20), Shown);

        element.Set("Topic", "Short\nText");
        GameFixture.Run(1f);
        Assert.Equal("Short\nText", Shown);
        Assert.Equal(Input.mousePosition, Tooltip.transform.position);

        element.Set("Topic", Full);
        Wheel(-1f);
        Assert.Equal(Slice(3, 20), Shown);
        // Changed text also starts again from the top.
        element.Set("Topic", Full.Replace("Line 0", "Line 0 changed"));
        GameFixture.Run(1f);
        Assert.StartsWith("<color=red>Line 0 changed\n", Shown);
        Screen.height = 1080;
    }
}
