namespace SOLMEVIO.AuthBroker.Core.Profiles;

/// <summary>
/// Cases the portal's mostly upper-case Spanish text, culture-invariantly and without changing
/// its length. A word is a run of letters; any other character ends it.
/// </summary>
public static class SpanishTextNormalizer
{
    private static readonly HashSet<string> Connectors = new(StringComparer.Ordinal)
    {
        "a", "al", "con", "de", "del", "e", "el", "en", "la", "las", "los", "o", "para", "por", "u", "y"
    };

    /// <summary>
    /// "FACULTAD DE INGENIERÍA Y ARQUITECTURA" gives "Facultad de Ingeniería y Arquitectura". A
    /// connector that is the first word is capitalized: "DE LA ROSA" gives "De la Rosa".
    /// </summary>
    public static string ToTitleCase(string value) => ToWordCase(value, capitalizeFirstConnector: true);

    /// <summary>
    /// Connectors stay lower-case at the start too: "DE LA FUENTE GARCÍA" gives "de la Fuente García".
    /// </summary>
    public static string ToSurnameCase(string value) => ToWordCase(value, capitalizeFirstConnector: false);

    /// <summary>
    /// "EMPLEADO DE CONFIANZA" gives "Empleado de confianza".
    /// </summary>
    public static string ToSentenceCase(string value)
    {
        var lower = value.ToLowerInvariant();
        return lower.Length == 0 ? lower : char.ToUpperInvariant(lower[0]) + lower[1..];
    }

    private static string ToWordCase(string value, bool capitalizeFirstConnector)
    {
        var characters = value.ToLowerInvariant().ToCharArray();
        var isFirstWord = true;
        var index = 0;
        while (index < characters.Length)
        {
            if (!char.IsLetter(characters[index]))
            {
                index++;
                continue;
            }

            var end = index;
            while (end < characters.Length && char.IsLetter(characters[end]))
            {
                end++;
            }

            if ((isFirstWord && capitalizeFirstConnector) ||
                !Connectors.Contains(new string(characters, index, end - index)))
            {
                characters[index] = char.ToUpperInvariant(characters[index]);
            }

            isFirstWord = false;
            index = end;
        }

        return new string(characters);
    }
}
