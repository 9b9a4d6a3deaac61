// Stand-in for the game's Localization: the stand-in has no language files, so a text's $tokens stay as written.
public partial class Localization
{
    public static Localization instance { get; } = new Localization();

    public string Localize(string text) => text ?? "";
}
