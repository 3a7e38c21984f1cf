using System.Globalization;
using System.Text.Json;

namespace Galrovia.SafeDelete.Politique;

/// <summary>
/// Lecture souple d'un champ de politique dans son JSON brut.
/// </summary>
internal static class LectureJson
{
    public static string Texte(JsonElement objet, string cle, string defaut = "")
    {
        // Absent key, explicit null and non-object input all fall back to the default.
        if (objet.ValueKind != JsonValueKind.Object
            || !objet.TryGetProperty(cle, out var valeur)
            || valeur.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return defaut;
        }

        // Un nombre ou un booléen ne sont pas des chaînes, mais leur forme JSON est la valeur
        // déclarée elle-même. Sans cela, un `null` textuel persisté deviendrait la chaîne "null",
        // puis passerait pour un âge maximal invalide au moment de l'évaluation.
        var texte = valeur.ValueKind == JsonValueKind.String
            ? valeur.GetString() ?? defaut
            : JsonSerializer.Serialize(valeur);
        // A string whose content is literally "null" is also treated as absent.
        return texte is "null" ? defaut : texte;
    }

    public static int Entier(JsonElement objet, string cle, int defaut = 0)
    {
        // A present key with an unparsable value falls through to the default; only an absent key
        // or non-object input stops here.
        if (objet.ValueKind != JsonValueKind.Object || !objet.TryGetProperty(cle, out var valeur))
        {
            return defaut;
        }
        // Exact integers first; a fractional or out-of-range number then goes through the clamped
        // conversion.
        if (valeur.ValueKind == JsonValueKind.Number && valeur.TryGetInt32(out var nombre))
        {
            return nombre;
        }
        if (valeur.ValueKind == JsonValueKind.Number && valeur.TryGetDouble(out var flottant))
        {
            return ConvertirEnEntier(flottant);
        }
        // Numeric strings are accepted in invariant culture, so "3.5" works and "3,5" yields the
        // default; truncation toward zero gives 3.
        return double.TryParse(
            valeur.ValueKind == JsonValueKind.String ? valeur.GetString() : null,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var parse) ? ConvertirEnEntier(parse) : defaut;
    }

    /// <summary>
    /// Variante grande amplitude : la grâce de televersement peut legitimement depasser les
    /// limites d'un entier 32 bits sans perdre son sens.
    /// </summary>
    public static long EntierLong(JsonElement objet, string cle, long defaut = 0)
    {
        if (objet.ValueKind != JsonValueKind.Object || !objet.TryGetProperty(cle, out var valeur))
        {
            return defaut;
        }
        // Same order as Entier, but with 64-bit reads so values above Int32 keep their exact
        // value.
        if (valeur.ValueKind == JsonValueKind.Number && valeur.TryGetInt64(out var nombre))
        {
            return nombre;
        }
        if (valeur.ValueKind == JsonValueKind.Number && valeur.TryGetDouble(out var flottant))
        {
            return ConvertirEnEntierLong(flottant);
        }
        return double.TryParse(
            valeur.ValueKind == JsonValueKind.String ? valeur.GetString() : null,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var parse) ? ConvertirEnEntierLong(parse) : defaut;
    }

    /// <summary>
    /// Borne explicitement un nombre externe de l'API avant la conversion .NET vers Int32 :
    /// la conversion directe d'un double hors plage donne une valeur non spécifiée.
    /// </summary>
    private static int ConvertirEnEntier(double valeur)
    {
        // NaN maps to zero rather than to either bound.
        if (double.IsNaN(valeur))
        {
            return 0;
        }
        // Comparing as double: int.MaxValue converts exactly, so 2147483647.0 and above clamp;
        // e.g. 1e12 gives int.MaxValue.
        if (valeur >= int.MaxValue)
        {
            return int.MaxValue;
        }
        if (valeur <= int.MinValue)
        {
            return int.MinValue;
        }
        return (int)valeur;
    }

    /// <summary>
    /// Equivalent grand format de <see cref="ConvertirEnEntier"/> pour les durees en secondes : ne pas
    /// reutiliser le chemin Int32 evite de borner une grace legitime simplement parce qu'elle ne
    /// tient pas dans 31 bits.
    /// </summary>
    private static long ConvertirEnEntierLong(double valeur)
    {
        if (double.IsNaN(valeur))
        {
            return 0;
        }
        // long.MaxValue rounds up to 2^63 as a double, so the >= test catches every value that
        // cannot be converted.
        if (valeur >= long.MaxValue)
        {
            return long.MaxValue;
        }
        if (valeur <= long.MinValue)
        {
            return long.MinValue;
        }
        return (long)valeur;
    }
}
