/*
 * Tests the policy library against JSON documents parsed from text: reading a Politique with its
 * defaults and numeric rules, the fingerprint from EmpreintesDePolitique, and the redundancy
 * verdict. Variants are made by parsing TroisSources into a mutable JsonNode, editing it, then
 * serialising it back to a JsonElement. Each such variant is compared against the fingerprint of
 * the unmodified text.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Galrovia.SafeDelete.Politique;

namespace Galrovia.Tests;

public sealed class TestsPolitique
{
    /// <summary>
    /// Three sources with distinct backend fingerprints, two backend types and two crawler types,
    /// under a quorum of 2; only the first source has "reference".
    /// </summary>
    private const string TroisSources = """
        {"copies_minimum":2,"age_max_scan_s":600,"exige":[
          {"crawler":"c1","backend":"b1","backend_empreinte":"e1","backend_type":"s3","crawler_type":"rclone","reference":"r"},
          {"crawler":"c2","backend":"b2","backend_empreinte":"e2","backend_type":"gcs","crawler_type":"natif"},
          {"crawler":"c3","backend":"b3","backend_empreinte":"e3","backend_type":"s3","crawler_type":"natif"}]}
        """;

    [Fact]
    public void UnePolitiqueDeTroisSourcesSeLitAvecSesDefauts()
    {
        // Grace, local freshness and the three scan counts are absent here, so each one must read
        // as its public default.
        var politique = new Politique(Json(TroisSources));

        Assert.Equal(3, politique.NbSources);
        Assert.Equal(2, politique.CopiesExigees);
        Assert.Equal(600, politique.AgeMaxScan);
        Assert.Equal(Politique.GraceTeleversementParDefaut, politique.GraceTeleversement);
        Assert.Equal(Politique.FraicheurScanLocalParDefaut, politique.FraicheurScanLocal);
        Assert.Equal(
            (Politique.ScansExigesParDefaut, Politique.ScansExigesParDefaut, Politique.ScansExigesParDefaut),
            (politique.ScansPresence, politique.ScansAbsence, politique.ScansDisparu));
    }

    /// <summary>
    /// "3.5" is read in invariant culture and gives 3, "3,5" cannot be read and falls back to the
    /// default, and 1e12 is clamped to int.MaxValue.
    /// </summary>
    [Theory]
    [InlineData("\"3.5\"", 3)]
    [InlineData("\"3,5\"", Politique.ScansExigesParDefaut)]
    [InlineData("1e12", int.MaxValue)]
    public void UnNombreSeLitEnCultureInvarianteEtBorne(string valeur, int attendu)
        => Assert.Equal(attendu, new Politique(Json($$"""{"scans_presence":{{valeur}}}""")).ScansPresence);

    [Fact]
    public void LeTexteNullEstAbsentEtLaGraceDepasseInt32()
    {
        // The string "null" reads as empty, and the grace period is a long, so 5,000,000,000
        // survives beyond the Int32 range.
        Assert.Equal("", Politique.ChampDeSource(Json("""{"crawler":"null"}"""), "crawler"));
        Assert.Equal(5_000_000_000L, new Politique(Json("""{"grace_televersement_s":5000000000}""")).GraceTeleversement);
    }

    /// <summary>
    /// With three sources, a minimum of 9 is capped to 3; without a source array, the minimum of 2
    /// is kept as it is.
    /// </summary>
    [Theory]
    [InlineData("""{"copies_minimum":9,"exige":[{},{},{}]}""", 3)]
    [InlineData("""{"copies_minimum":2}""", 2)]
    public void LesCopiesExigeesSuiventLeQuorum(string document, int attendu)
        => Assert.Equal(attendu, new Politique(Json(document)).CopiesExigees);

    [Fact]
    public void LEmpreinteNeDependPasDeLOrdreDesSources()
    {
        // Moves the first source to the end, so the same three sources appear in a different
        // order.
        var inversee = JsonNode.Parse(TroisSources)!;
        var sources = inversee["exige"]!.AsArray();
        var premiere = sources[0]!;
        sources.RemoveAt(0);
        sources.Add(premiere);

        var empreinte = EmpreintesDePolitique.Calculer(Json(TroisSources));
        // The fingerprint must be 64 lowercase hex characters and must not change with source
        // order.
        Assert.Matches("^[0-9a-f]{64}$", empreinte);
        Assert.Equal(empreinte, EmpreintesDePolitique.Calculer(JsonSerializer.SerializeToElement(inversee)));
    }

    [Fact]
    public void SansTableauDeSourcesLEmpreinteEstVide()
    {
        Assert.Equal("", EmpreintesDePolitique.Calculer(null));
        // A null document and an "exige" that is an object rather than an array both give an empty
        // fingerprint.
        Assert.Equal("", EmpreintesDePolitique.Calculer(Json("""{"exige":{}}""")));
    }

    /// <summary>
    /// Each row sets one field to a new value ("autre" in the first source, 3 at the top level) and
    /// says whether the fingerprint must change: "reference" must not count, while the backend and
    /// crawler types and the top-level thresholds must.
    /// </summary>
    [Theory]
    [InlineData("reference", true, false)]
    [InlineData("backend_type", true, true)]
    [InlineData("crawler_type", true, true)]
    [InlineData("age_max_scan_s", false, true)]
    [InlineData("copies_minimum", false, true)]
    [InlineData("scans_presence", false, true)]
    [InlineData("scans_absence", false, true)]
    [InlineData("scans_disparu", false, true)]
    public void LEmpreinteSuitLesChampsQuiDecident(string champ, bool dansLaSource, bool compte)
    {
        var modifiee = JsonNode.Parse(TroisSources)!;
        var cible = dansLaSource ? modifiee["exige"]![0]! : modifiee;
        cible[champ] = dansLaSource ? "autre" : 3;

        Assert.Equal(compte, EmpreintesDePolitique.Calculer(Json(TroisSources))
            != EmpreintesDePolitique.Calculer(JsonSerializer.SerializeToElement(modifiee)));
    }

    [Fact]
    public void UneEntreeQuiNEstPasUnObjetChangeLEmpreinte()
    {
        var modifiee = JsonNode.Parse(TroisSources)!;
        // A bare number appended to the sources must still change the fingerprint instead of being
        // skipped.
        modifiee["exige"]!.AsArray().Add(42);

        Assert.NotEqual(EmpreintesDePolitique.Calculer(Json(TroisSources)),
            EmpreintesDePolitique.Calculer(JsonSerializer.SerializeToElement(modifiee)));
    }

    [Fact]
    public void DesSourcesIndependantesSontRedondantes()
    {
        var document = Json(TroisSources);

        Assert.True(EvaluationDeRedondance.EstRedondante(document));
        Assert.Equal("2 systèmes au moins doivent se tromper ensemble", EvaluationDeRedondance.Verdict(document));
    }

    /// <summary>
    /// Each row builds two sources from its comma-separated columns, and the verdict must start
    /// with the first weakness found. Rows two and four differ only in the quorum, so a quorum of 1
    /// is reported before the shared backend type, and a blank " " counts as a missing fingerprint
    /// or crawler type.
    /// </summary>
    [Theory]
    [InlineData("e1,e1", "s3,gcs", "a,b", 2, "DEUX SOURCES")]
    [InlineData("e1,e2", "s3,s3", "a,a", 1, "UN SEUL système")]
    [InlineData("e1, ", "s3,gcs", "a,b", 2, "UN SEUL serveur")]
    [InlineData("e1,e2", "s3,s3", "a,a", 2, "UN SEUL type de backend")]
    [InlineData("e1,e2", "s3,gcs", "a, ", 2, "UN SEUL type de crawler")]
    public void LeVerdictNommeLaPremiereFaiblesse(
        string empreintes, string types, string crawlers, int copies, string attendu)
    {
        var (e, t, c) = (empreintes.Split(','), types.Split(','), crawlers.Split(','));
        string Source(int i)
            => $$"""{"backend_empreinte":"{{e[i]}}","backend_type":"{{t[i]}}","crawler_type":"{{c[i]}}"}""";
        var document = Json($$"""{"copies_minimum":{{copies}},"exige":[{{Source(0)}},{{Source(1)}}]}""");

        Assert.StartsWith(attendu, EvaluationDeRedondance.Verdict(document));
    }

    private static JsonElement Json(string texte) => JsonDocument.Parse(texte).RootElement;
}
