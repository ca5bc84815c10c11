namespace AdpCore;

/// <summary>
/// Members are numbered by order, so reordering or inserting changes stored numbers.
/// </summary>
public enum PrincipalKind
{
    LocalAccount,
    DomainUser,
    DomainGroup,
    WellKnown,
    Unresolved,
}
