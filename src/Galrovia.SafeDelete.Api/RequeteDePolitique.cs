namespace Galrovia.SafeDelete.Api;

/// <summary>
/// Corps du POST /politique : l'identité voyage dans les en-têtes, le corps reste vide.
/// </summary>
public sealed record RequeteDePolitique;
