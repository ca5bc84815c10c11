/*
 * Holds principals by SID and group member lists in two dictionaries, filled through chained User
 * and Group calls. Lookup returns null for an unknown SID. DirectMemberSids returns one level
 * only, and member SIDs need not be registered, which lets tests build cycles and dangling
 * members.
 */
namespace AdpCore.Tests;

/// <summary>
/// Stand-in for Active Directory in the tests: principals and group members held in memory.
/// </summary>
public sealed class MemoryDirectory : IPrincipalDirectory
{
    private readonly Dictionary<string, PrincipalInfo> _principals = new();
    private readonly Dictionary<string, List<string>> _members = new();

    public MemoryDirectory User(string sid, string name, bool enabled = true) =>
        Add(new PrincipalInfo(sid, name, PrincipalKind.User, enabled));

    /// <summary>
    /// Calling Group again for a SID replaces both its member list and its info.
    /// </summary>
    public MemoryDirectory Group(string sid, string name, params string[] memberSids)
    {
        _members[sid] = memberSids.ToList();
        return Add(new PrincipalInfo(sid, name, PrincipalKind.Group, true));
    }

    private MemoryDirectory Add(PrincipalInfo info)
    {
        _principals[info.Sid] = info;
        return this;
    }

    public PrincipalInfo? Lookup(string sid) => _principals.GetValueOrDefault(sid);

    /// <summary>
    /// Returns an empty list for users and unknown SIDs.
    /// </summary>
    public IReadOnlyList<string> DirectMemberSids(string groupSid) =>
        _members.TryGetValue(groupSid, out var m) ? m : [];
}
