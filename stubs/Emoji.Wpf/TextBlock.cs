// Stand-in for the Emoji.Wpf package (not served by the package registry here): its TextBlock, which
// LiveChatPage uses for the emoji picker. This one shows the glyph with the system's emoji font
// (Segoe UI Emoji), without the package's colour rendering.
namespace Emoji.Wpf;

public class TextBlock : System.Windows.Controls.TextBlock
{
    public TextBlock() => FontFamily = new System.Windows.Media.FontFamily("Segoe UI Emoji");
}
