namespace AdpCore;

public enum PrincipalKind { User, Group, WellKnown, Unknown }

/// <summary>
/// Directory lookup contract; each member call returns direct members only.
/// </summary>
public interface IPrincipalDirectory
{
    /// <summary>The principal for a SID.</summary>
    PrincipalInfo? Lookup(string sid);

    /// <summary>Direct member SIDs of a group.</summary>
    IReadOnlyList<string> DirectMemberSids(string groupSid);
}
