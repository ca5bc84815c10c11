namespace AdpCore;

/// <summary>A resolved user, group or well-known account.</summary>
public sealed record PrincipalInfo(string Sid, string Name, PrincipalKind Kind, bool Enabled);
