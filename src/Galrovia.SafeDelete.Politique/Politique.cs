using System.Linq;
using System.Text.Json;
using Galrovia.Quorum;

namespace Galrovia.SafeDelete.Politique;

/// <summary>
/// La politique évaluée à un instant donné.
///
/// `copies_minimum` dit combien de COPIES doivent être EN ACCORD, pas combien de sources
/// doivent EXISTER : le nombre exigé est celui du quorum calculé parmi les sources déclarées.
/// </summary>
public sealed class Politique(JsonElement document)
{
    /// <summary>
    /// One hour of local scan freshness when the policy does not set it.
    /// </summary>
    public const int FraicheurScanLocalParDefaut = 3600;
    public const long GraceTeleversementParDefaut = 0L;

    /// <summary>
    /// Le nombre de scans exigés lorsqu'une politique ne chiffre rien.
    /// </summary>
    public const int ScansExigesParDefaut = 1;

    private readonly JsonElement document = document;

    /// <summary>Nombre d'entrées du tableau <c>exige</c>, lisibles ou non.</summary>
    public int NbSources => SourcesJson is { } sources ? sources.GetArrayLength() : 0;

    /// <summary>
    /// Les sources déclarées, dans leur ordre ; une entrée qui n'est pas un objet vaut <c>null</c>.
    /// <c>null</c> si la politique ne déclare aucun tableau de sources.
    /// </summary>
    public IReadOnlyList<JsonElement?>? SourcesDeclarees
    {
        get
        {
            if (SourcesJson is not { } sources)
            {
                return null;
            }

            // Keeps positions: a non-object entry stays as null rather than being dropped, unlike
            // SourcesLisibles.
            return sources.EnumerateArray()
                .Select(source => source.ValueKind == JsonValueKind.Object ? source : (JsonElement?)null)
                .ToArray();
        }
    }

    /// <summary>Les seules sources qui sont des objets.</summary>
    public IReadOnlyList<JsonElement> SourcesLisibles
    {
        get
        {
            if (SourcesJson is not { } sources)
            {
                return Array.Empty<JsonElement>();
            }

            return sources.EnumerateArray()
                .Where(source => source.ValueKind == JsonValueKind.Object)
                .ToArray();
        }
    }

    /// <summary>
    /// When copies_minimum is missing, every declared source must agree.
    /// </summary>
    public int CopiesDeclarees => LectureJson.Entier(document, "copies_minimum", NbSources);

    public Galrovia.Quorum.Quorum? Quorum => Galrovia.Quorum.Quorum.Parmi(NbSources, CopiesDeclarees);

    /// <summary>
    /// Falls back to the declared count when no quorum can be built from these numbers.
    /// </summary>
    public int CopiesExigees => Quorum?.Requis ?? CopiesDeclarees;

    /// <summary>
    /// Zero when absent; the meaning of zero is decided by the evaluation, not here.
    /// </summary>
    public int AgeMaxScan => LectureJson.Entier(document, "age_max_scan_s", 0);

    public long GraceTeleversement => LectureJson.EntierLong(document, "grace_televersement_s", GraceTeleversementParDefaut);

    public int FraicheurScanLocal => LectureJson.Entier(document, "fraicheur_scan_local_s", FraicheurScanLocalParDefaut);

    public int ScansPresence => LectureJson.Entier(document, "scans_presence", ScansExigesParDefaut);

    public int ScansAbsence => LectureJson.Entier(document, "scans_absence", ScansExigesParDefaut);

    /// <summary>
    /// Distinct de <see cref="ScansAbsence"/> : « jamais observé », ce n'est pas « observé disparu ».
    /// </summary>
    public int ScansDisparu => LectureJson.Entier(document, "scans_disparu", ScansExigesParDefaut);

    public static string ChampDeSource(JsonElement source, string cle) => LectureJson.Texte(source, cle, "");

    public static Politique? De(JsonElement? document)
    {
        if (document is not { } doc)
        {
            return null;
        }

        return new Politique(doc);
    }

    private JsonElement? SourcesJson
    {
        get
        {
            // Anything other than an object holding an "exige" array counts as no sources at all.
            if (document.ValueKind != JsonValueKind.Object
                || !document.TryGetProperty("exige", out var sources)
                || sources.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            return sources;
        }
    }
}
