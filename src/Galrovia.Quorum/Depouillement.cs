namespace Galrovia.Quorum;

/// <summary>
/// Le résultat du <see cref="Quorum"/> sur une assemblée donnée : état
/// constaté.
/// </summary>
/// <remarks>
/// <para>
/// Un répertoire où le <c>pour</c> dépasse l'effectif le dit, il n'est pas
/// remis au bon format. La décision se lit sur <see cref="Atteint"/>, jamais
/// sur un <c>Pour &gt;= Requis</c> qui a l'air juste.
/// </para>
/// <para>
/// Distinct des abstentions : elles n'entrent dans aucun champ ici. C'est
/// l'écart entre <see cref="Membres"/> et <see cref="Exprimes"/>.
/// </para>
/// </remarks>
public sealed class Depouillement
{
    /// <summary>Construit le dépouillement à partir des compteurs.</summary>
    /// <param name="membres">L'effectif de l'assemblée, au moins un.</param>
    /// <param name="requis">Le seuil, compris entre un et l'effectif.</param>
    /// <param name="pour">Les votes « pour ».</param>
    /// <param name="contre">Les votes « contre ».</param>
    /// <param name="incertaines">Les votes levés comme incertains.</param>
    public Depouillement(int membres, int requis, long pour, long contre, long incertaines)
    {
        // Guarding membres and requis together keeps Requis within [1, Membres], the same bounds
        // Quorum.Parmi clamps to, so a Depouillement built directly cannot carry an unreachable
        // threshold.
        ArgumentOutOfRangeException.ThrowIfLessThan(membres, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(requis, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(requis, membres);
        // With the counts never negative, Exprimes is never negative either, and SansVoix and
        // Excedent can never both be positive.
        ArgumentOutOfRangeException.ThrowIfNegative(pour);
        ArgumentOutOfRangeException.ThrowIfNegative(contre);
        ArgumentOutOfRangeException.ThrowIfNegative(incertaines);

        Membres = membres;
        Requis = requis;
        Pour = pour;
        Contre = contre;
        Incertaines = incertaines;
        // Summing with checked throws OverflowException instead of wrapping. A wrapped total could
        // come out below Membres and make an overfull tally look consistent. For example, 3 pour,
        // 1 contre and 2 incertaines against 5 members give 6, so Excedent is 1 and Coherent is
        // false.
        Exprimes = checked(pour + contre + incertaines);
    }

    /// <summary>L'effectif de l'assemblée.</summary>
    public int Membres { get; }

    /// <summary>Le seuil appliqué après bornage.</summary>
    public int Requis { get; }

    /// <summary>Les votes « pour ».</summary>
    public long Pour { get; }

    /// <summary>Les votes « contre ».</summary>
    public long Contre { get; }

    /// <summary>Les votes incertains.</summary>
    public long Incertaines { get; }

    /// <summary>
    /// Le total des voix exprimées. Calculé, pas reçu.
    /// </summary>
    public long Exprimes { get; }

    /// <summary>
    /// Les membres restés sans voix, parmi l'effectif.
    /// </summary>
    /// <remarks>
    /// L'abstention est un état à part, jamais une voix contre. Bornée à
    /// zéro, donc jamais négative.
    /// </remarks>
    public long SansVoix => Math.Max(0, Membres - Exprimes);

    /// <summary>
    /// Les voix comptées au-delà de l'effectif : à zéro pour tout répertoire
    /// qui se tient.
    /// </summary>
    public long Excedent => Math.Max(0, Exprimes - Membres);

    /// <summary>
    /// Vrai si le répertoire ne dépasse pas son effectif.
    /// </summary>
    public bool Coherent => Excedent == 0;

    /// <summary>
    /// Les voix qu'il manque pour atteindre le quorum sur le <c>pour</c> seul.
    /// </summary>
    public long Manquantes => Math.Max(0, Requis - Pour);

    /// <summary>
    /// Vrai si le quorum tient sur les seules voix « pour ». Ne dit rien de ce
    /// qui se gagnerait sur les incertaines, c'est
    /// <see cref="AtteignableEnLevantLesIncertitudes"/>. Toujours faux pour un
    /// répertoire qui ne se tient pas.
    /// </summary>
    public bool Atteint => Coherent && Pour >= Requis;

    /// <summary>
    /// Le quorum tiendrait-il si les incertaines étaient levées ? Faux dès que
    /// le répertoire ne se tient pas, pour la même raison qu'<see cref="Atteint"/>.
    /// </summary>
    public bool AtteignableEnLevantLesIncertitudes =>
        Coherent && checked(Pour + Incertaines) >= Requis;
}
