// Stand-in for the Unity engine: TextMesh Pro text components that keep their text, font, colour, size and layout settings.
namespace Il2CppTMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public enum FontWeight { Regular = 400, Black = 900 }

    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, Center = 514, MidlineLeft = 4097, MidlineRight = 4100 }

    public enum TextOverflowModes { Ellipsis = 1, Truncate = 3 }

    public class TMP_FontAsset : UnityEngine.ScriptableObject
    {
    }

    /// <summary>
    /// Creates an empty font asset, whereas TextMeshPro returns the font set in its settings
    /// resource.
    /// </summary>
    public static class TMP_Settings
    {
        private static TMP_FontAsset _default;
        // The package's stock font asset, loaded on first use.
        public static TMP_FontAsset defaultFontAsset => _default ? _default : _default = new TMP_FontAsset { name = "LiberationSans SDF", hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset };
    }

    /// <summary>
    /// Only stores values; unlike TextMeshPro, setting them builds no mesh and runs no auto-sizing.
    /// </summary>
    public abstract class TMP_Text : UnityEngine.UI.Graphic
    {
        private string _text = string.Empty;
        public string text { get => _text; set => _text = value ?? string.Empty; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public float characterSpacing { get; set; }
        public float outlineWidth { get; set; }
        public UnityEngine.Color32 outlineColor { get; set; }
    }

    public sealed class TextMeshProUGUI : TMP_Text
    {
    }
}
