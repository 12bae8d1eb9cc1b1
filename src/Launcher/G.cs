namespace Launcher;

/// <summary>
/// Hands back the text it is given, unchanged: no decoding happens here, so a pattern passed
/// through it is used as written.
/// </summary>
internal static class G
{
    public static string P(string texto) => texto;
}
