// Stand-in for the remote API that ClientApi asks: one POST /politique whose answer is worked out
// from the request headers and from the settings (appsettings.json, each overridable with --Cle=...).
var app = WebApplication.Create(args);
var reglages = app.Configuration;

app.MapPost("/politique", (HttpRequest requete, HttpResponse reponse) =>
{
    // ClientApi reads the contract on a success or a plain 426; every answer carries it all the same.
    reponse.Headers["X-Contrat"] = reglages["Contrat"];
    var version = requete.Headers["X-Version"].ToString();

    if (requete.Headers["X-API-Key"] != reglages["Cle"])
    {
        return Results.Json(
            new { erreur = "cle_invalide", motif = "clé d'API inconnue" }, statusCode: StatusCodes.Status401Unauthorized);
    }

    if (reglages.GetSection("VersionsBannies").GetChildren().Any(bannie => bannie.Value == version))
    {
        return Results.Json(
            new { erreur = "version_bannie", motif = $"la version {version} est bannie" },
            statusCode: StatusCodes.Status426UpgradeRequired);
    }

    var minimale = Version.Parse(reglages["VersionMinimale"]!);
    if (!Version.TryParse(version, out var annoncee) || annoncee < minimale)
    {
        return Results.Json(
            new { erreur = "mise_a_jour_requise", detail = $"la version {minimale} au moins est requise" },
            statusCode: StatusCodes.Status426UpgradeRequired);
    }

    return Results.Ok();
});

app.Run();
