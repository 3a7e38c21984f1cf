/*
 * Tests Quorum.Parmi, which builds a quorum from a member count and an optional minimum, and
 * Depouiller, which tallies a list of votes against it.
 */
using Galrovia.Quorum;

namespace Galrovia.Tests;

public sealed class TestsQuorum
{
    /// <summary>
    /// Five members with a threshold of 3: three Pour reach it, none are missing, and 5 − 4 = 1
    /// member cast no vote.
    /// </summary>
    [Fact]
    public void LeDepouillementDitOuEnEstLeQuorum()
    {
        var depouillement = Galrovia.Quorum.Quorum.Parmi(5, 3)!
            .Depouiller([Voix.Pour, Voix.Pour, Voix.Contre, Voix.Pour]);

        Assert.Equal((3L, 1L, 0L), (depouillement.Pour, depouillement.Contre, depouillement.Incertaines));
        Assert.True(depouillement.Atteint);
        Assert.Equal(0, depouillement.Manquantes);
        Assert.Equal(1, depouillement.SansVoix);
    }

    /// <summary>
    /// The threshold is clamped to 1…members: 0 gives 1, 9 gives 5, and no minimum means all 5;
    /// zero members gives no quorum at all.
    /// </summary>
    [Theory]
    [InlineData(0, 3, null)]
    [InlineData(5, 0, 1)]
    [InlineData(5, 9, 5)]
    [InlineData(5, null, 5)]
    public void LeSeuilEstBorneALEffectif(int membres, int? minimum, int? requis)
        => Assert.Equal(requis, Galrovia.Quorum.Quorum.Parmi(membres, minimum)?.Requis);

    /// <summary>
    /// Six votes for five members leave an excess of 1, so the tally is incoherent and reaches
    /// nothing despite four Pour.
    /// </summary>
    [Fact]
    public void UnRepertoireQuiDebordeNAtteintRien()
    {
        var depouillement = Galrovia.Quorum.Quorum.Parmi(5, 3)!
            .Depouiller([Voix.Pour, Voix.Pour, Voix.Pour, Voix.Pour, Voix.Contre, Voix.Incertaine]);

        Assert.Equal(1, depouillement.Excedent);
        Assert.False(depouillement.Coherent);
        Assert.False(depouillement.Atteint);
        Assert.False(depouillement.AtteignableEnLevantLesIncertitudes);
    }

    /// <summary>
    /// One Pour against three required leaves 2 missing, and the two uncertain votes could cover
    /// them.
    /// </summary>
    [Fact]
    public void LesIncertainesLeveesPeuventAtteindreLeQuorum()
    {
        var depouillement = Galrovia.Quorum.Quorum.Parmi(5, 3)!
            .Depouiller([Voix.Pour, Voix.Incertaine, Voix.Incertaine]);

        Assert.False(depouillement.Atteint);
        Assert.Equal(2, depouillement.Manquantes);
        Assert.True(depouillement.AtteignableEnLevantLesIncertitudes);
    }

    /// <summary>
    /// A value outside the Voix enum, 7, must throw ArgumentOutOfRangeException.
    /// </summary>
    [Fact]
    public void UneVoixInconnueEstRefusee()
        => Assert.Throws<ArgumentOutOfRangeException>(
            () => Galrovia.Quorum.Quorum.Parmi(3)!.Depouiller([Voix.Pour, (Voix)7]));
}
