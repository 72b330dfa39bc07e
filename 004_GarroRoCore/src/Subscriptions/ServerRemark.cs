using System.Text;

namespace GarroRo.Core.Subscriptions;

/// <summary>
/// Reads a server's remark as panels write it, e.g. "🇩🇪 Germany, Frankfurt" or "🇳🇱 Нидерланды |
/// Амстердам": a flag emoji, then the name and, after a separator, the city.
/// </summary>
public static class ServerRemark
{
    private static readonly string[] CitySeparators = [" | ", " - ", " — ", " · ", ", ", "|", ","];

    /// <returns>
    /// The ISO alpha-2 code of the first flag emoji in upper case ("" without one), the city after the
    /// first separator ("" without one) and the name before it, or the whole remark without the flag.
    /// </returns>
    public static (string Country, string City, string Name) Parse(string remark)
    {
        var country = new StringBuilder(2);
        var rest = new StringBuilder(remark.Length);
        foreach (var rune in remark.EnumerateRunes())
        {
            // A flag is a pair of regional indicator symbols, U+1F1E6 'A' to U+1F1FF 'Z'.
            if (rune.Value is >= 0x1F1E6 and <= 0x1F1FF)
            {
                if (country.Length < 2)
                    country.Append((char)('A' + rune.Value - 0x1F1E6));
                continue;
            }
            rest.Append(rune.ToString());
        }

        var text = rest.ToString().Trim();
        foreach (var separator in CitySeparators)
        {
            var at = text.IndexOf(separator, StringComparison.Ordinal);
            if (at > 0 && at + separator.Length < text.Length)
                return (Code(country), text[(at + separator.Length)..].Trim(), text[..at].Trim());
        }
        return (Code(country), string.Empty, text);
    }

    /// <summary>Only a complete pair names a country.</summary>
    private static string Code(StringBuilder country) => country.Length == 2 ? country.ToString() : string.Empty;
}
