using System.Security.AccessControl;
using System.Text.Json.Serialization;

namespace AdpCore;

/// <summary>An access rule on a folder object: allow/deny, to a resolved principal.</summary>
public sealed record FolderAce(
    string Sid,                              // resolved SID string
    string? PrincipalName,                   // friendliest label we could resolve
    PrincipalKind Kind,
    bool IsDeny,
    [property: JsonConverter(typeof(JsonStringEnumConverter))]
    FileSystemRights Rights,
    bool Inherited);                         // IsInherited flag from the ACE

public sealed class FolderRecord
{
    /// <summary>
    /// Required, so every initializer must set it; OwnerSid, OwnerName and Error may stay null.
    /// </summary>
    public required string Path { get; init; }
    public string? OwnerSid { get; init; }
    public string? OwnerName { get; init; }
    public bool InheritanceProtected { get; init; }   // DACL broken from parent
    /// <summary>
    /// Defaults to an empty list, so a record built without rules serializes as an empty array, not
    /// null.
    /// </summary>
    public List<FolderAce> Aces { get; init; } = [];
    public string? Error { get; init; }
}

/// <summary>
/// One cell of the effective-access matrix: what this principal can actually
/// DO here, accounting for deny and inheritance.
/// </summary>
public sealed record EffectiveEntry(
    string Sid,
    string Name,
    PrincipalKind Kind,
    AccessLevel Level,
    bool HasDeny,
    bool AnyInherited,     // at least one contributing ACE was inherited
    string Via);
