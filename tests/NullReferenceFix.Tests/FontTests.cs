/*
 * Tests the two TextMeshPro font patches. Each test first resets the patches' static fields
 * through reflection, then creates text components or writes Unity log lines. The first test
 * checks which font a text with no font is given when LoadFontAsset runs, which here happens from
 * Awake. The second checks that a missing-glyph warning adds the localization fonts to TMP's
 * global fallback list.
 */
using System.Linq;
using System.Reflection;
using NullReferenceFix.Patches;
using TMPro;
using UnityEngine;
using Xunit;

namespace NullReferenceFix.Tests;

[Collection("Game")]
public class FontTests(GameFixture game)
{
    private const string MissingGlyph = "The character with Unicode value \\u0627 was not found in the [Default SDF] font asset or any potential fallbacks. It was replaced by Unicode character \\u25A1.";

    [Fact]
    public void TextWithoutFontGetsTheDefaultElseTheFirstLoadedFont()
    {
        FieldInfo cached = typeof(TMP_Text_LoadFontAsset_MissingFont_Patch).GetField("_fallbackFont", BindingFlags.Static | BindingFlags.NonPublic)!;
        TMP_FontAsset defaultFont = new() { name = "Default SDF" }, ownFont = new() { name = "Own SDF" };
        // Clearing _fallbackFont gives each case a fresh start, and the new component's Awake runs
        // LoadFontAsset.
        cached.SetValue(null, null);
        TMP_Settings.defaultFontAsset = defaultFont;
        Assert.Same(defaultFont, new GameObject("Label").AddComponent<TextMeshProUGUI>().font);

        cached.SetValue(null, null);
        TMP_Settings.defaultFontAsset = null;
        TextMeshPro sign = new GameObject("Sign").AddComponent<TextMeshPro>();
        // With no default font, the first TMP_FontAsset in load order is expected, which is the
        // oldest one still loaded.
        Assert.Same(Resources.FindObjectsOfTypeAll<TMP_FontAsset>()[0], sign.font);

        sign.font = ownFont;
        GameFixture.Call(sign, "LoadFontAsset");
        Assert.Same(ownFont, sign.font);
    }

    [Fact]
    public void LocalizationFontsJoinTheFallbacksOnTheNextMissingGlyphWarning()
    {
        FieldInfo listening = typeof(TMPLocalizationFallbackFontRegistrar).GetField("_subscribed", BindingFlags.Static | BindingFlags.NonPublic)!;
        string[] names = (string[])GameFixture.Field(typeof(TMPLocalizationFallbackFontRegistrar), "TargetFontNames")!;
        Assert.True((bool)listening.GetValue(null)!);
        TMP_FontAsset arabic = new() { name = names[0] }, thai = new() { name = "NotoSansThai-Regular SDF" };
        // This font sits in Resources unloaded, so its name appearing in the fallback list below
        // shows that it was loaded there by path.
        Resources.Place("Fonts & Materials/NotoSansKR-Regular SDF", new TMP_FontAsset { name = "NotoSansKR-Regular SDF" });
        TMP_Settings.fallbackFontAssets.Add(thai);
        int mark = game.Log.Count;

        Debug.LogWarning("The font asset is fine.");
        // A warning with other text and a plain log with the missing-glyph text leave the list as
        // it was. Only a warning with that text acts.
        Debug.Log(MissingGlyph);
        Assert.Equal(new[] { thai }, TMP_Settings.fallbackFontAssets);
        Debug.LogWarning(MissingGlyph);
        Debug.LogWarning(MissingGlyph);

        Assert.Equal(new[] { thai, arabic }, TMP_Settings.fallbackFontAssets.Take(2));
        Assert.Equal(new[] { "NotoSansArabic-Regular SDF", "NotoSansThai-Regular SDF", "NotoSansKR-Regular SDF" }.Order(),
            TMP_Settings.fallbackFontAssets.Select(font => font.name).Order());
        // Both warnings together log one line. The second warning finds the three fonts already
        // listed and adds none.
        string added = Assert.Single(game.Since(mark));
        Assert.StartsWith("[Warning:NullReferenceFix] [NullFix] Added 2 localization fallback font(s) to TMP's global fallback list: ", added);
        Assert.Contains("NotoSansKR-Regular SDF", added);

        foreach (string name in names) _ = new TMP_FontAsset { name = name };
        Debug.LogWarning(MissingGlyph);
        // After a warning with a font loaded for every target name, the list holds 12 entries and
        // _subscribed turns false.
        Assert.Equal(12, TMP_Settings.fallbackFontAssets.Count);
        Assert.False((bool)listening.GetValue(null)!);
    }
}
