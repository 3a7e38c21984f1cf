// One short example of the three libraries, one command each: politique, quorum and api.
using System.Text.Json;
using Galrovia.Quorum;
using Galrovia.SafeDelete.Api;
using Galrovia.SafeDelete.Politique;

// Each case is a list pattern matching an exact argument shape, so too few or too many arguments
// fall through to the usage text and exit code 2.
switch (args)
{
    case ["politique", var fichier]:
        // The same root element feeds the constructor and both static helpers, so all three read
        // one parse of the file.
        var document = JsonDocument.Parse(File.ReadAllText(fichier)).RootElement;
        var politique = new Politique(document);
        Console.WriteLine($"Copies exigées : {politique.CopiesExigees} sur {politique.NbSources}");
        Console.WriteLine($"Empreinte : {EmpreintesDePolitique.Calculer(document)}");
        Console.WriteLine($"Verdict : {EvaluationDeRedondance.Verdict(document)}");
        return 0;

    // The slice pattern gathers every argument after the minimum, possibly none, as the votes.
    case ["quorum", var membres, var minimum, .. var voix]:
        // Parmi gives null when there are no members, which the pattern turns into the early
        // message; int.Parse throws on text that is not a number.
        if (Galrovia.Quorum.Quorum.Parmi(int.Parse(membres), int.Parse(minimum)) is not { } quorum)
        {
            Console.WriteLine("Assemblée vide : aucun quorum.");
            return 0;
        }

        // Enum.Parse runs as Depouiller enumerates the votes, so a misspelled vote throws at that
        // point.
        var d = quorum.Depouiller(voix.Select(Enum.Parse<Voix>));
        Console.WriteLine($"Requis {d.Requis}, Pour {d.Pour}, Contre {d.Contre}, Incertaines {d.Incertaines}, "
            + $"SansVoix {d.SansVoix}, Excedent {d.Excedent}, Coherent {d.Coherent}, Atteint {d.Atteint}, "
            + $"Manquantes {d.Manquantes}, AtteignableEnLevantLesIncertitudes {d.AtteignableEnLevantLesIncertitudes}");
        return 0;

    case ["api", var url, var cle, var composant, var version]:
        using (var http = new HttpClient { BaseAddress = new Uri(url), Timeout = TimeSpan.FromSeconds(5) })
        {
            // The state is created here so that, after the check, the block flag and both reasons
            // that the client recorded can be printed.
            var etat = new EtatDuService();
            var examen = await new ClientApi(http, cle, new IdentiteDuClient(composant, version), etat).ExaminerAsync();
            Console.WriteLine($"{examen.Nature} : {examen.Motif}");
            Console.WriteLine($"Bloqué : {etat.EstBloque}, bannissement : {etat.MotifDeBannissement}, "
                + $"mise à jour : {etat.MotifDeMiseAJour}");
        }

        return 0;

    default:
        Console.Error.WriteLine("""
            usage : politique FICHIER
                    quorum MEMBRES MINIMUM VOIX...   (Pour, Contre, Incertaine)
                    api URL CLE COMPOSANT VERSION
            """);
        return 2;
}
