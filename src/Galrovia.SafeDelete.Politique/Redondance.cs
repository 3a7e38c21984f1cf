using System.Linq;
using System.Text.Json;

namespace Galrovia.SafeDelete.Politique;

/// <summary>
/// Four independent counts of redundancy plus the backend fingerprints declared more than once.
/// </summary>
public sealed class Redondance(
    int copies,
    int instances,
    int typesBackend,
    int typesCrawler,
    IReadOnlyList<string> doublons)
{
    public int Copies { get; } = copies;

    public int Instances { get; } = instances;

    public int TypesBackend { get; } = typesBackend;

    public int TypesCrawler { get; } = typesCrawler;

    public IReadOnlyList<string> Doublons { get; } = doublons;

    /// <summary>
    /// La plus petite des quatre dimensions. C'est elle, et non <see cref="Copies"/> seul, qui dit
    /// combien de systèmes doivent se tromper ensemble.
    /// </summary>
    public int Ensemble { get; } = Math.Min(Math.Min(copies, instances), Math.Min(typesBackend, typesCrawler));

    /// <summary>Redondance suffisante : ≥ 2 ET aucun doublon.</summary>
    public bool Suffisante => Ensemble >= 2 && Doublons.Count == 0;
}

/// <summary>
/// Évalue la redondance effective d'une politique : combien de systèmes indépendants doivent
/// se tromper ensemble.
/// </summary>
public static class EvaluationDeRedondance
{
    public static Redondance Calculer(JsonElement document)
    {
        var politique = new Politique(document);
        // Only object entries are counted; unreadable ones add no distinct server or type.
        var sources = politique.SourcesLisibles;

        // Blank values are ignored and comparison is case-sensitive, so "Foo" and "foo" count as
        // two distinct values.
        int Distincts(string cle)
            => sources.Select(source => Politique.ChampDeSource(source, cle))
                .Where(valeur => !string.IsNullOrWhiteSpace(valeur))
                .Distinct(StringComparer.Ordinal)
                .Count();

        // Deux sources qui désignent la MÊME empreinte de backend scannent deux fois la même chose.
        var doublons = sources
            .Select(source => Politique.ChampDeSource(source, "backend_empreinte"))
            .Where(valeur => !string.IsNullOrWhiteSpace(valeur))
            .GroupBy(valeur => valeur, StringComparer.Ordinal)
            .Where(groupe => groupe.Count() > 1)
            .Select(groupe => groupe.Key)
            .ToArray();

        // Copies come from the quorum, so declaring many sources with copies_minimum 1 still
        // counts as one copy.
        return new Redondance(
            // Le quorum effectif : la redondance utile est CELLE QUI DÉCIDE, c'est-à-dire le
            // quorum, pas le compte déclaré.
            politique.CopiesExigees,
            Distincts("backend_empreinte"),
            Distincts("backend_type"),
            Distincts("crawler_type"),
            doublons);
    }

    /// <summary>Vrai si au moins deux systèmes indépendants doivent se tromper ensemble.</summary>
    public static bool EstRedondante(JsonElement document) => Calculer(document).Suffisante;

    /// <summary>Phrase d'un écran, sans jargon, qui dit la RAISON.</summary>
    public static string Verdict(JsonElement document)
    {
        var r = Calculer(document);
        // Duplicates are reported before everything else, since they make the result insufficient
        // even with high counts.
        if (r.Doublons.Count > 0)
        {
            return "DEUX SOURCES DÉSIGNENT LE MÊME BACKEND : on y scanne deux fois la même chose, ce n'est pas de la redondance";
        }

        // Order matters: only the first weak dimension is named, copies before servers before
        // backend and crawler types.
        return r switch
        {
            { Suffisante: true } => $"{r.Ensemble} systèmes au moins doivent se tromper ensemble",
            { Copies: < 2 } => "UN SEUL système erroné suffit : une seule preuve est exigée",
            { Instances: < 2 } => "UN SEUL serveur : rien ne le contredit",
            { TypesBackend: < 2 } => "UN SEUL type de backend : un bogue de son client les frappe tous",
            { TypesCrawler: < 2 } => "UN SEUL type de crawler : un bogue du code de relevé frappe tout, même à travers deux backends",
            _ => "redondance insuffisante",
        };
    }
}
