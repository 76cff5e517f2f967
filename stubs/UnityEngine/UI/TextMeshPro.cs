// Stand-in for TextMeshPro (TMPro) as data: TextMeshProUGUI text with its font and style settings, TMP_FontAsset and
// TMP_Settings. Nothing is drawn; a font asset holds every character.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextAlignmentOptions { Left, Center }
    public enum TextOverflowModes { Overflow }

    public class TMP_FontAsset : ScriptableObject
    {
        public bool HasCharacter(char character, bool searchFallbacks, bool tryAddCharacter) { return true; }
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get { return null; } }
    }

    public class TextMeshProUGUI : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
    }
}
