using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Galrovia.SafeDelete.Api;

/// <summary>
/// Client fin de l'API : un POST /politique, marqué du contrat qu'on sait lire.
/// Un 426 annonce la version bannie ou le contrat qui a passé. Le verdict est
/// reporté dans l'état du service partagé.
/// </summary>
public sealed class ClientApi
{
    /// <summary>Le contrat que ce client lit, annoncé sur chaque appel.</summary>
    public const string ContratAccepte = ">=6 <8";

    /// <summary>
    /// These bounds must stay in step with ContratAccepte, the text sent to the server.
    /// </summary>
    private const int ContratMinimum = 6;
    private const int ContratMaximumExclu = 8;

    private readonly HttpClient http;
    private readonly string cle;
    private readonly IdentiteDuClient identite;
    private readonly EtatDuService etat;

    /// <summary>
    /// Crée le client de l'API.
    /// </summary>
    /// <param name="http">Client HTTP déjà configuré, avec l'identité du composant.</param>
    /// <param name="cle">Clé d'API de cet hôte, envoyée telle quelle.</param>
    /// <param name="identite">Composant et version annoncés au service.</param>
    /// <param name="etat">État du service, commun à tous les examens.</param>
    public ClientApi(HttpClient http, string cle, IdentiteDuClient identite, EtatDuService etat)
    {
        ArgumentNullException.ThrowIfNull(http);
        // The key is sent as-is in X-API-Key, so a blank key is rejected here rather than at call
        // time.
        ArgumentException.ThrowIfNullOrWhiteSpace(cle);
        ArgumentNullException.ThrowIfNull(identite);
        ArgumentNullException.ThrowIfNull(etat);

        this.http = http;
        this.cle = cle;
        this.identite = identite;
        this.etat = etat;
    }

    /// <summary>
    /// Demande au service s'il accepte cette version.
    /// </summary>
    public async Task<ExamenDuService> ExaminerAsync(CancellationToken annulation = default)
    {
        try
        {
            using var requete = new HttpRequestMessage(HttpMethod.Post, "politique")
            {
                Content = JsonContent.Create(new RequeteDePolitique()),
            };
            // These headers carry the same composant and version as the user agent built by
            // IdentiteDuClient.
            requete.Headers.Add("X-API-Key", cle);
            requete.Headers.Add("X-Composant", identite.Composant);
            requete.Headers.Add("X-Version", identite.Version);
            requete.Headers.Add("X-Contrat-Accepte", ContratAccepte);
            requete.Headers.UserAgent.ParseAdd(identite.AgentUtilisateur);

            // ResponseHeadersRead returns once the headers arrive. The body is then read in full
            // just below.
            using var reponse = await http
                .SendAsync(requete, HttpCompletionOption.ResponseHeadersRead, annulation);

            // The body is read before the status is examined. An empty or non-JSON body gives an
            // envelope with empty fields, so Code never matches "version_bannie" in that case.
            var erreur = LireLErreur(
                await reponse.Content.ReadAsStringAsync(annulation));
            if (reponse.StatusCode == HttpStatusCode.UpgradeRequired
                && erreur.Code == "version_bannie")
            {
                // Same fallback text as in NoterLeBannissement, so the returned reason and the
                // noted reason match.
                var motif = string.IsNullOrWhiteSpace(erreur.Motif)
                    ? "version bannie par le serveur"
                    : erreur.Motif;
                etat.NoterLeBannissement(motif);
                return new ExamenDuService(NatureDeLExamen.VersionBannie, motif);
            }

            // The contract check runs after the ban check and before the other branches, so a ban
            // takes priority. A response that is successful, or a plain 426, is still reported as
            // update required if it lacks a readable X-Contrat. Other statuses, such as a transient
            // 503 from a gateway, skip it and stay a plain refusal.
            if ((reponse.IsSuccessStatusCode || reponse.StatusCode == HttpStatusCode.UpgradeRequired)
                && RefusDuContrat(reponse) is { } motifInconnu)
            {
                etat.NoterLaMiseAJour(motifInconnu);
                return new ExamenDuService(NatureDeLExamen.MiseAJourRequise, motifInconnu);
            }

            if (reponse.StatusCode == HttpStatusCode.UpgradeRequired)
            {
                // Here Detail takes priority over Motif, the reverse of the generic refusal below.
                var motif = PremierTexte(
                    erreur.Detail, erreur.Motif, "le serveur refuse cette version");
                etat.NoterLaMiseAJour(motif);
                return new ExamenDuService(NatureDeLExamen.MiseAJourRequise, motif);
            }

            if (reponse.IsSuccessStatusCode)
            {
                // Only a success clears the refusals. Refuse and Injoignable leave the earlier
                // blocking reasons in place.
                etat.NoterLAcceptation();
                return new ExamenDuService(
                    NatureDeLExamen.Accepte, "L'API accepte cette version Windows.");
            }

            // Leaves the shared state untouched. With no message, it gives for example "HTTP 503".
            return new ExamenDuService(
                NatureDeLExamen.Refuse,
                PremierTexte(erreur.Motif, erreur.Detail, $"HTTP {(int)reponse.StatusCode}"));
        }
        catch (OperationCanceledException) when (!annulation.IsCancellationRequested)
        {
            return new ExamenDuService(NatureDeLExamen.Injoignable, "L'API n'a pas répondu à temps.");
        }
        catch (HttpRequestException erreurReseau)
        {
            return new ExamenDuService(
                NatureDeLExamen.Injoignable, $"API injoignable : {erreurReseau.Message}");
        }
    }

    /// <summary>
    /// Lit l'enveloppe d'erreur quand le serveur en a une ; sinon une enveloppe vide.
    /// </summary>
    private static ReponseErreur LireLErreur(string corps)
    {
        if (string.IsNullOrWhiteSpace(corps))
        {
            return new ReponseErreur();
        }

        try
        {
            // Deserialize returns null for the literal "null", so that case also falls back to an
            // empty envelope.
            return JsonSerializer.Deserialize<ReponseErreur>(corps) ?? new ReponseErreur();
        }
        catch (JsonException)
        {
            return new ReponseErreur();
        }
    }

    /// <summary>
    /// Retourne le refus quand le serveur n'annonce pas le contrat qu'on lit.
    /// </summary>
    private static string? RefusDuContrat(HttpResponseMessage reponse)
    {
        if (!reponse.Headers.TryGetValues(
                "X-Contrat", out var valeurs))
        {
            // A missing header is treated like an unreadable contract: the version must be
            // updated.
            return "le serveur n'annonce aucun contrat lisible";
        }

        // A header may repeat or carry a list. Empty entries and duplicates are dropped before the
        // count.
        var contrats = valeurs
            .SelectMany(valeur => valeur.Split(','))
            .Select(valeur => valeur.Trim())
            .Where(valeur => valeur.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // The server must announce exactly one distinct contract, made of dot-separated digits,
        // and only its first number counts. For example, "7.2" gives major 7, which is accepted.
        // "7, 7" collapses to a single contract. "6,7" is unreadable. "8.0" is outside the range.
        if (contrats.Length != 1
            || !Regex.IsMatch(contrats[0], @"^\d+(?:\.\d+)*$")
            || !int.TryParse(
                contrats[0].Split('.')[0],
                out var major))
        {
            return $"le serveur n'annonce aucun contrat lisible ({string.Join(',', contrats)})";
        }

        // The major must fall in [6, 8), the same range that ContratAccepte announces.
        return major is >= ContratMinimum and < ContratMaximumExclu
            ? null
            : $"cette version lit les contrats {ContratAccepte}, le serveur parle {contrats[0]}";
    }

    /// <summary>
    /// Retourne le premier texte non vide parmi ceux donnés.
    /// </summary>
    private static string PremierTexte(params string[] textes) =>
        textes.First(texte => !string.IsNullOrWhiteSpace(texte));

    private sealed record ReponseErreur
    {
        [JsonPropertyName("erreur")]
        public string Code { get; init; } = string.Empty;

        [JsonPropertyName("motif")]
        public string Motif { get; init; } = string.Empty;

        [JsonPropertyName("detail")]
        public string Detail { get; init; } = string.Empty;
    }
}

/// <summary>
/// État du service partagé par les examens d'une session. Un hôte bloqué le
/// reste jusqu'à ce qu'un examen plus tard accepte sa version.
/// </summary>
public sealed class EtatDuService
{
    /// <summary>
    /// A single lock guards both reasons so that an acceptance clears them together.
    /// </summary>
    private readonly object arbitre = new();
    private string? motifDeBannissement;
    private string? motifDeMiseAJour;

    /// <summary>
    /// Retourne le motif du bannissement, ou null si la version n'est pas bannie.
    /// </summary>
    public string? MotifDeBannissement
    {
        get
        {
            lock (arbitre)
            {
                return motifDeBannissement;
            }
        }
    }

    /// <summary>
    /// Retourne le motif d'un contrat que le serveur ne sait plus lire.
    /// </summary>
    public string? MotifDeMiseAJour
    {
        get
        {
            lock (arbitre)
            {
                return motifDeMiseAJour;
            }
        }
    }

    /// <summary>
    /// Retourne true si le service a dit non — bannie ou hors contrat.
    /// </summary>
    public bool EstBloque => MotifDeBannissement != null || MotifDeMiseAJour != null;

    /// <summary>
    /// Note que le service a banni cette version.
    /// </summary>
    internal void NoterLeBannissement(string motif)
    {
        lock (arbitre)
        {
            motifDeBannissement = string.IsNullOrWhiteSpace(motif)
                ? "version bannie par le serveur"
                : motif;
        }
    }

    /// <summary>
    /// Note que le service ne sait plus parler à cette version.
    /// </summary>
    internal void NoterLaMiseAJour(string motif)
    {
        lock (arbitre)
        {
            motifDeMiseAJour = string.IsNullOrWhiteSpace(motif)
                ? "cette version ne sait plus parler au serveur"
                : motif;
        }
    }

    /// <summary>
    /// Efface les refus quand le service accepte de nouveau cette version.
    /// </summary>
    internal void NoterLAcceptation()
    {
        lock (arbitre)
        {
            // Clears both reasons, since a single acceptance lifts a ban and an update requirement
            // alike.
            motifDeBannissement = null;
            motifDeMiseAJour = null;
        }
    }
}

/// <summary>
/// Résultat d'un examen du service.
/// </summary>
/// <param name="Nature">Ce que le service a décidé, simplifié.</param>
/// <param name="Motif">Phrase lisible par l'utilisateur.</param>
public sealed record ExamenDuService(NatureDeLExamen Nature, string Motif);

/// <summary>
/// Verdict du service.
/// </summary>
public enum NatureDeLExamen
{
    /// <summary>Le service accepte la version Windows.</summary>
    Accepte,

    /// <summary>Le service a banni cette version.</summary>
    VersionBannie,

    /// <summary>Le service ne sait plus parler à cette version.</summary>
    MiseAJourRequise,

    /// <summary>Le service atteint mais refuse avec un autre motif.</summary>
    Refuse,

    /// <summary>Le service est injoignable.</summary>
    Injoignable,
}

/// <summary>
/// Identité annoncée au service sur chaque interrogation : le même composant
/// et la même version que dans l'agent utilisateur.
/// </summary>
public sealed record IdentiteDuClient
{
    /// <summary>
    /// Crée l'identité annoncée au serveur.
    /// </summary>
    /// <param name="composant">Nom du composant embarqué.</param>
    /// <param name="version">Version du composant annoncée au serveur.</param>
    public IdentiteDuClient(string composant, string version)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(composant);
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        Composant = composant;
        Version = version;
    }

    /// <summary>
    /// Retourne le nom du composant annoncé.
    /// </summary>
    public string Composant { get; }

    /// <summary>
    /// Retourne la version annoncée au serveur.
    /// </summary>
    public string Version { get; }

    /// <summary>
    /// Retourne l'agent utilisateur attendu par l'API.
    /// </summary>
    public string AgentUtilisateur => $"safe-delete-{Composant}/{Version}";
}
