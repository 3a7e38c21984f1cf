namespace Galrovia.Quorum;

/// <summary>Le vote d'un membre de l'assemblée.</summary>
public enum Voix
{
    /// <summary>Vote pour.</summary>
    Pour,
    /// <summary>Vote contre.</summary>
    Contre,
    /// <summary>
    /// Levée comme donnée non fiable.
    /// </summary>
    Incertaine,
}

/// <summary>
/// Le quorum minimal d'une assemblée : atteindre le nombre de votes exigé
/// avant de fusionner.
/// </summary>
/// <remarks>
/// <para>
/// La <em>masse</em> (le nombre de membres) et le <em>quorum</em> (le nombre
/// de votes « pour » qui contraint) restent deux mesures distinctes.
/// </para>
/// <para>
/// Le seuil est borné à l'effectif de l'assemblée par <see cref="Parmi"/>.
/// Un seuil plus grand que la base serait impossible à atteindre.
/// </para>
/// </remarks>
public sealed class Quorum
{
    /// <summary>
    /// The constructor is private, so Parmi is the only way to build a Quorum, and Requis always
    /// stays within [1, Membres].
    /// </summary>
    private Quorum(int membres, int requis)
    {
        Membres = membres;
        Requis = requis;
    }

    /// <summary>L'effectif de l'assemblée contre lequel le quorum règne.</summary>
    public int Membres { get; }

    /// <summary>Le seuil de votes « pour » exigé.</summary>
    public int Requis { get; }

    /// <summary>
    /// Construit le quorum d'une assemblée d'effectif donné, à partir du
    /// minimal demandé.
    /// </summary>
    /// <remarks>
    /// Renvoie <c>null</c> pour une assemblée vide. Sans minimal, la totalité
    /// des membres est exigée ; sinon le minimal est borné à <c>[1, membres]</c>.
    /// </remarks>
    public static Quorum? Parmi(int membres, int? minimum = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(membres);
        // An empty assembly gives null rather than throwing, because no threshold between 1 and 0
        // can be formed.
        if (membres == 0)
        {
            return null;
        }

        // Example: with 5 members, a minimum of 0 becomes 1 and a minimum of 9 becomes 5. With no
        // minimum, 5 of 5 are required.
        return new Quorum(membres, Math.Clamp(minimum ?? membres, 1, membres));
    }

    /// <summary>Lit les voix tombées et dit où en est le quorum.</summary>
    /// <param name="voix">Les voix reçues.</param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Une voix qui ne figure pas parmi les trois.
    /// </exception>
    public Depouillement Depouiller(IEnumerable<Voix> voix)
    {
        ArgumentNullException.ThrowIfNull(voix);

        long pour = 0;
        long contre = 0;
        long incertaines = 0;

        foreach (var v in voix)
        {
            switch (v)
            {
                // Each counter is checked, so a very long sequence throws rather than wrapping to
                // a negative count.
                case Voix.Pour: pour = checked(pour + 1); break;
                case Voix.Contre: contre = checked(contre + 1); break;
                case Voix.Incertaine: incertaines = checked(incertaines + 1); break;
                // An undefined value cast to Voix ends here and is reported, so it never silently
                // counts as a vote.
                default: throw new ArgumentOutOfRangeException(nameof(voix), v, "La voix est inconnue.");
            }
        }

        // The tally is not compared with Membres here. The Depouillement reports any excess
        // through Excedent and Coherent.
        return new Depouillement(Membres, Requis, pour, contre, incertaines);
    }
}
