/*
 * Tests ClientApi by giving its HttpClient an in-memory handler, ApiSimulee, that either returns
 * canned responses or throws like a broken network, and keeps the last request it saw. Each test
 * builds a fresh EtatDuService, runs ExaminerAsync and checks both the returned ExamenDuService
 * and what the client wrote into that shared state. Responses carry an optional X-Contrat header
 * and a JSON body with erreur, motif and detail fields. The cases cover a ban that a later success
 * lifts, which contract values are read, which text becomes the reason, and how failures differ
 * from the caller's own cancellation.
 */
using System.Net;
using Galrovia.SafeDelete.Api;

namespace Galrovia.Tests;

public sealed class TestsClientApi
{
    /// <summary>
    /// The second call must clear the block left by the first, so a success with a readable
    /// contract overrides an earlier ban; the headers checked afterwards come from that second
    /// request, since ApiSimulee keeps only the latest one.
    /// </summary>
    [Fact]
    public async Task UnSuccesAuContratLuAccepteEtLeveUnRefusAnterieur()
    {
        var etat = new EtatDuService();
        // Responses are dequeued in order, one per call; a third call would make Dequeue throw
        // because the queue is empty.
        var reponses = new Queue<HttpResponseMessage>(
        [
            Reponse(HttpStatusCode.UpgradeRequired, null, """{"erreur":"version_bannie"}"""),
            Reponse(HttpStatusCode.OK, "7.2"),
        ]);
        var api = new ApiSimulee((_, _) => Task.FromResult(reponses.Dequeue()));
        var client = Client(api, etat);

        await client.ExaminerAsync();
        Assert.True(etat.EstBloque);
        var examen = await client.ExaminerAsync();

        Assert.Equal(NatureDeLExamen.Accepte, examen.Nature);
        Assert.False(etat.EstBloque);
        var requete = api.Requete!;
        Assert.Equal(HttpMethod.Post, requete.Method);
        Assert.Equal("/politique", requete.RequestUri!.AbsolutePath);
        Assert.Equal("cle", requete.Headers.GetValues("X-API-Key").Single());
        Assert.Equal("windows", requete.Headers.GetValues("X-Composant").Single());
        Assert.Equal("2.4", requete.Headers.GetValues("X-Version").Single());
        Assert.Equal(ClientApi.ContratAccepte, requete.Headers.GetValues("X-Contrat-Accepte").Single());
        // The expected User-Agent is "safe-delete-", then the component, then "/" and the version,
        // all taken from the identity built in Client.
        Assert.Equal("safe-delete-windows/2.4", requete.Headers.UserAgent.ToString());
    }

    /// <summary>
    /// This 426 has no X-Contrat header, yet the ban is still reported; an empty motif falls back
    /// to the fixed text "version bannie par le serveur".
    /// </summary>
    [Theory]
    [InlineData("", "version bannie par le serveur")]
    [InlineData("la 2.4 est bannie", "la 2.4 est bannie")]
    public async Task UnBannissementGagneMemeSansContrat(string motif, string attendu)
    {
        var etat = new EtatDuService();
        // With the $$ raw string, {{motif}} is interpolated while the single braces stay literal
        // JSON.
        var examen = await Examiner(etat, Reponse(
            HttpStatusCode.UpgradeRequired, null, $$"""{"erreur":"version_bannie","motif":"{{motif}}"}"""));

        Assert.Equal(new ExamenDuService(NatureDeLExamen.VersionBannie, attendu), examen);
        Assert.Equal(attendu, etat.MotifDeBannissement);
    }

    /// <summary>
    /// Only the "7, 7" row, with a space after the comma, gives Accepte; a missing header, "6,7",
    /// "sept" and "8.0" all give MiseAJourRequise.
    /// </summary>
    [Theory]
    [InlineData(null, NatureDeLExamen.MiseAJourRequise)]
    [InlineData("6,7", NatureDeLExamen.MiseAJourRequise)]
    [InlineData("sept", NatureDeLExamen.MiseAJourRequise)]
    [InlineData("8.0", NatureDeLExamen.MiseAJourRequise)]
    [InlineData("7, 7", NatureDeLExamen.Accepte)]
    public async Task SeulUnContratLisibleDansLIntervalleEstLu(string? contrat, NatureDeLExamen attendue)
    {
        var etat = new EtatDuService();
        var examen = await Examiner(etat, Reponse(HttpStatusCode.OK, contrat));

        Assert.Equal(attendue, examen.Nature);
        // The state's update reason must equal the returned reason on MiseAJourRequise, and must
        // stay null when the contract is accepted.
        Assert.Equal(attendue == NatureDeLExamen.MiseAJourRequise ? examen.Motif : null, etat.MotifDeMiseAJour);
    }

    /// <summary>
    /// When a plain 426 carries both fields, detail "d" wins over motif "m", and the same text goes
    /// into the state.
    /// </summary>
    [Fact]
    public async Task UnSimple426PrendLeDetailAvantLeMotif()
    {
        var etat = new EtatDuService();
        var examen = await Examiner(etat, Reponse(
            HttpStatusCode.UpgradeRequired, "7.1", """{"erreur":"mise_a_jour_requise","motif":"m","detail":"d"}"""));

        Assert.Equal(new ExamenDuService(NatureDeLExamen.MiseAJourRequise, "d"), examen);
        Assert.Equal("d", etat.MotifDeMiseAJour);
    }

    /// <summary>
    /// For any other status, motif wins over detail, detail is used when it is alone, and an empty
    /// body gives "HTTP " plus the numeric code (503 here); the block flag is never set.
    /// </summary>
    [Theory]
    [InlineData("""{"motif":"m","detail":"d"}""", "m")]
    [InlineData("""{"detail":"d"}""", "d")]
    [InlineData("", "HTTP 503")]
    public async Task UnAutreStatutRefuseSansToucherALEtat(string corps, string attendu)
    {
        var etat = new EtatDuService();
        var examen = await Examiner(etat, Reponse(HttpStatusCode.ServiceUnavailable, null, corps));

        Assert.Equal(new ExamenDuService(NatureDeLExamen.Refuse, attendu), examen);
        Assert.False(etat.EstBloque);
    }

    /// <summary>
    /// A thrown HttpRequestException and a handler that never answers must both give Injoignable,
    /// the second through the 50 ms timeout; a token that is already cancelled must instead surface
    /// as OperationCanceledException.
    /// </summary>
    [Fact]
    public async Task UneConnexionEnEchecOuMuetteEstInjoignableMaisLAnnulationDeLAppelantPasse()
    {
        var etat = new EtatDuService();
        var enPanne = new ApiSimulee((_, _) => throw new HttpRequestException("connexion refusée"));
        var muette = new ApiSimulee(async (_, annulation) =>
        {
            // A delay of Timeout.Infinite ends only through the token, so the throw that follows
            // is never reached.
            await Task.Delay(Timeout.Infinite, annulation);
            throw new InvalidOperationException("jamais atteint");
        });

        Assert.Equal(NatureDeLExamen.Injoignable, (await Client(enPanne, etat).ExaminerAsync()).Nature);
        var examen = await Client(muette, etat, TimeSpan.FromMilliseconds(50)).ExaminerAsync();
        Assert.Equal(NatureDeLExamen.Injoignable, examen.Nature);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => Client(muette, etat).ExaminerAsync(new CancellationToken(true)));
    }

    /// <summary>
    /// Content is always set, even when the body is empty, and X-Contrat is added only when a value
    /// is given.
    /// </summary>
    private static HttpResponseMessage Reponse(HttpStatusCode statut, string? contrat, string corps = "")
    {
        var reponse = new HttpResponseMessage(statut) { Content = new StringContent(corps) };
        if (contrat != null)
        {
            reponse.Headers.Add("X-Contrat", contrat);
        }

        return reponse;
    }

    private static Task<ExamenDuService> Examiner(EtatDuService etat, HttpResponseMessage reponse)
        => Client(new ApiSimulee((_, _) => Task.FromResult(reponse)), etat).ExaminerAsync();

    private static ClientApi Client(ApiSimulee api, EtatDuService etat, TimeSpan? delai = null)
    {
        // The reserved .invalid domain is never contacted, because ApiSimulee answers every send
        // in memory.
        var http = new HttpClient(api) { BaseAddress = new Uri("http://api.invalid/") };
        // A null delay keeps HttpClient's default timeout.
        http.Timeout = delai ?? http.Timeout;
        return new ClientApi(http, "cle", new IdentiteDuClient("windows", "2.4"), etat);
    }

    /// <summary>Répond comme l'API, ou échoue comme le réseau, et garde la dernière requête.</summary>
    private sealed class ApiSimulee(
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> repondre) : HttpMessageHandler
    {
        public HttpRequestMessage? Requete { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage requete, CancellationToken annulation)
        {
            Requete = requete;
            return repondre(requete, annulation);
        }
    }
}
