using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Galrovia.SafeDelete.Politique;

/// <summary>
/// L'« empreinte approuvée » d'une politique : le haché de son contenu.
/// </summary>
public readonly record struct EmpreinteApprouvee(string Valeur)
{
    /// <summary>Vrai lorsqu'aucune empreinte n'est portée.</summary>
    public bool EstVide => string.IsNullOrWhiteSpace(Valeur);
}

/// <summary>
/// Calcul de l'empreinte d'une politique.
///
/// Les lignes des sources sont triées (ordinalement) : sans cela, deux opérateurs déclarant les
/// mêmes sources dans un ordre différent obtiendraient des empreintes différentes, et l'empreinte
/// ne dirait plus la même chose pour les deux.
/// </summary>
public static class EmpreintesDePolitique
{
    /// <summary>
    /// Empreinte (sha256 hexadécimal) d'une politique.
    ///
    /// Le champ <c>reference</c> des sources est EXCLU : seuls le crawler, le backend, l'empreinte
    /// du backend et les types de backend et de crawler entrent dans l'empreinte.
    ///
    /// L'âge max de scan, le nombre de copies déclarées et les nombres de scans exigés COMPTENT :
    /// en changer un change la décision rendue. Les VALEURS COMPTENT, pas leur seule présence.
    /// </summary>
    public static string Calculer(JsonElement? document)
    {
        // A missing document hashes to nothing: the empty string is returned, not the hash of an
        // empty content, so callers can tell "no policy" apart.
        if (document is not { } doc)
        {
            return "";
        }

        // Reads through Politique so the fingerprint sees exactly the values the evaluation uses,
        // defaults included.
        var politique = new Politique(doc);
        if (politique.SourcesDeclarees is not { } sources)
        {
            return "";
        }

        // A non-object entry still yields one line, so adding or removing an unreadable entry
        // changes the fingerprint.
        var lignes = sources.Select(sourceElement =>
        {
            if (sourceElement is not { } source)
            {
                return Champ("");
            }

            // Le type de backend et le type de crawler COMPTENT : deux politiques qui ne diffèrent
            // que par eux n'ont pas la même empreinte.
            return Champ(Politique.ChampDeSource(source, "crawler"))
                + Champ(Politique.ChampDeSource(source, "backend"))
                + Champ(Politique.ChampDeSource(source, "backend_empreinte"))
                + Champ(Politique.ChampDeSource(source, "backend_type"))
                + Champ(Politique.ChampDeSource(source, "crawler_type"));
        });

        // Each line is length-prefixed a second time after sorting, so line boundaries cannot
        // shift between sources; numeric fields use invariant culture so the text never depends on
        // the host locale.
        var contenu = string.Concat(lignes.Order(StringComparer.Ordinal).Select(Champ))
            + FormattableString.Invariant($"|age={politique.AgeMaxScan}")
            + FormattableString.Invariant($"|copies={politique.CopiesDeclarees}")
            + FormattableString.Invariant($"|presence={politique.ScansPresence}")
            + FormattableString.Invariant($"|absence={politique.ScansAbsence}")
            + FormattableString.Invariant($"|disparu={politique.ScansDisparu}");

        // Example: identical sources in any order give the same sorted content and therefore the
        // same 64 lowercase hex characters.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(contenu)));
    }

    /// <summary>
    /// Un champ ne peut pas être confondu avec la frontière d'un autre : sa longueur le précède.
    /// </summary>
    private static string Champ(string valeur)
        => FormattableString.Invariant($"{Encoding.UTF8.GetByteCount(valeur)}:{valeur}");
}
