// Stand-in for the outside ServiceLib library (no registry serves it): the Utils members that
// GarroRo.Engine's subscription parser calls, written from those calls.
using System.Text;

namespace ServiceLib.Common;

public static class Utils
{
    /// <summary>
    /// True when the text is standard Base64 as it stands (whitespace between the blocks allowed),
    /// so a plain link list is never mistaken for an encoded one.
    /// </summary>
    public static bool IsBase64String(string? plainText)
        => !string.IsNullOrWhiteSpace(plainText)
           && Convert.TryFromBase64String(plainText, new byte[plainText.Length], out _);

    /// <summary>
    /// Decodes Base64 leniently: whitespace, the URL-safe alphabet and missing padding are accepted.
    /// Text that still does not decode gives "" rather than an exception, since the parser also
    /// tries it on text it has judged not to be Base64.
    /// </summary>
    public static string Base64Decode(string? plainText)
    {
        if (string.IsNullOrWhiteSpace(plainText))
            return string.Empty;

        var data = new StringBuilder(plainText.Length + 3);
        foreach (var c in plainText)
        {
            if (char.IsWhiteSpace(c) || c == '=')
                continue;
            data.Append(c switch { '-' => '+', '_' => '/', _ => c });
        }
        // One character over a whole block cannot be Base64; two or three are padded out.
        if (data.Length % 4 == 1)
            return string.Empty;
        data.Append('=', (4 - data.Length % 4) % 4);

        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(data.ToString()));
        }
        catch (FormatException)
        {
            return string.Empty;
        }
    }
}
