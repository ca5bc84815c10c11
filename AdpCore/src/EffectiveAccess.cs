/*
 * Turns folder ACEs into one effective access level per account. AccountDirectory resolves SIDs
 * and group members against a domain or machine context and caches both, and MembershipResolver
 * expands a group into its nested user SIDs. EffectiveAccess.Compute adds each ACE to the named
 * principal and, for groups, to every resolved user. It then masks allows by denies and reduces
 * the result to an AccessLevel through Rights.Simplify.
 */
using System.Security.AccessControl;

namespace AdpCore;

public static class Rights
{
    private const FileSystemRights WriteBits =
        FileSystemRights.CreateFiles | FileSystemRights.AppendData |
        FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles |
        FileSystemRights.WriteAttributes | FileSystemRights.Delete;

    private const FileSystemRights ReadBits = FileSystemRights.Read;

    /// <summary>
    /// The checks run from broadest to narrowest, and each composite needs all of its bits. A value
    /// holding only Delete fails Full and Modify but hits WriteBits, so it returns Write, while
    /// ReadAndExecute matches only the Read bits. Synchronize alone matches neither mask and gives
    /// None.
    /// </summary>
    public static AccessLevel Simplify(FileSystemRights rights)
    {
        if ((rights & FileSystemRights.FullControl) == FileSystemRights.FullControl) return AccessLevel.Full;
        if ((rights & FileSystemRights.Modify) == FileSystemRights.Modify) return AccessLevel.Modify;
        if ((rights & WriteBits) != 0) return AccessLevel.Write;
        if ((rights & ReadBits) != 0) return AccessLevel.Read;
        return AccessLevel.None;
    }

    /// <summary>
    /// True when the simplified level compares at or above Write in AccessLevel's declared order.
    /// </summary>
    public static bool GrantsWrite(FileSystemRights rights) => Simplify(rights) >= AccessLevel.Write;
}

/// <summary>Reads and resolves users and groups from Active Directory (or the local SAM).</summary>
public sealed class AccountDirectory : IPrincipalDirectory, IDisposable
{
    private readonly System.DirectoryServices.AccountManagement.PrincipalContext _ctx;
    /// <summary>
    /// Results are cached per SID, including null for SIDs that neither lookup could resolve, so
    /// each SID is queried at most once per instance.
    /// </summary>
    private readonly Dictionary<string, PrincipalInfo?> _cache = new();
    private readonly Dictionary<string, IReadOnlyList<string>> _members = new();

    public AccountDirectory(bool domain) =>
        _ctx = new System.DirectoryServices.AccountManagement.PrincipalContext(
            domain
                ? System.DirectoryServices.AccountManagement.ContextType.Domain
                : System.DirectoryServices.AccountManagement.ContextType.Machine);

    public PrincipalInfo? Lookup(string sid)
    {
        if (_cache.TryGetValue(sid, out var cached)) return cached;

        PrincipalInfo? info = null;
        try
        {
            using var p = System.DirectoryServices.AccountManagement.Principal.FindByIdentity(
                _ctx, System.DirectoryServices.AccountManagement.IdentityType.Sid, sid);
            switch (p)
            {
                case System.DirectoryServices.AccountManagement.UserPrincipal u:
                    // The name falls back from the SAM account name to the display name to the SID
                    // itself, and a user whose Enabled flag is unknown counts as enabled.
                    info = new PrincipalInfo(sid, u.SamAccountName ?? u.Name ?? sid,
                        PrincipalKind.User, u.Enabled ?? true);
                    break;
                case System.DirectoryServices.AccountManagement.GroupPrincipal g:
                    info = new PrincipalInfo(sid, g.SamAccountName ?? g.Name ?? sid, PrincipalKind.Group, true);
                    break;
            }
        }
        catch { /* directory unavailable — fall through to local resolution */ }

        // BUILTIN\* and friends aren't AD objects but still resolve locally.
        if (info is null)
        {
            // A failed query, or a principal that is found but is neither a user nor a group, also
            // reaches this translation; any SID that translates is tagged WellKnown.
            try
            {
                var name = new System.Security.Principal.SecurityIdentifier(sid)
                    .Translate(typeof(System.Security.Principal.NTAccount)).Value;
                info = new PrincipalInfo(sid, name, PrincipalKind.WellKnown, true);
            }
            catch (System.Security.Principal.IdentityNotMappedException) { info = null; }
            catch { info = null; }
        }

        _cache[sid] = info;
        return info;
    }

    public IReadOnlyList<string> DirectMemberSids(string groupSid)
    {
        if (_members.TryGetValue(groupSid, out var cached)) return cached;

        var sids = new List<string>();
        try
        {
            using var group = System.DirectoryServices.AccountManagement.Principal.FindByIdentity(
                _ctx, System.DirectoryServices.AccountManagement.IdentityType.Sid, groupSid)
                as System.DirectoryServices.AccountManagement.GroupPrincipal;
            // Only a GroupPrincipal yields members, so a SID that resolves to any other kind gives
            // an empty list; members without a SID are skipped.
            if (group is not null)
                foreach (var m in group.Members)
                    if (m.Sid?.Value is { } sid) sids.Add(sid);
        }
        catch { /* group vanished or unreadable */ }

        // A failed query is cached as an empty list too, so it is not retried for the life of this
        // instance.
        _members[groupSid] = sids;
        return sids;
    }

    public void Dispose() => _ctx.Dispose();
}

/// <summary>
/// Expands groups into the users who really hold access, recursively and cycle-safely.
/// </summary>
public sealed class MembershipResolver(IPrincipalDirectory directory)
{
    private readonly IPrincipalDirectory _directory = directory;
    /// <summary>
    /// Keyed by the group passed to ResolveUsers, and later calls return the same set instance;
    /// nested groups visited along the way are not memoised on their own.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _memo = new();

    /// <summary>All user SIDs that hold <paramref name="groupSid"/> directly or through nesting.</summary>
    public IReadOnlySet<string> ResolveUsers(string groupSid)
    {
        if (_memo.TryGetValue(groupSid, out var cached)) return cached;

        var users = new HashSet<string>();
        var visited = new HashSet<string>();
        var stack = new Stack<string>();
        stack.Push(groupSid);

        while (stack.Count > 0)
        {
            var sid = stack.Pop();
            // The visited set stops cycles and repeated nesting from expanding a group more than
            // once.
            if (!visited.Add(sid)) continue;

            foreach (var memberSid in _directory.DirectMemberSids(sid))
            {
                var info = _directory.Lookup(memberSid);
                // Members whose lookup returns null are dropped, and anything that isn't a group,
                // including well-known and unknown kinds, is counted as a user.
                if (info?.Kind == PrincipalKind.Group) stack.Push(memberSid);   // recurse
                else if (info is not null) users.Add(memberSid);
            }
        }

        _memo[groupSid] = users;
        return users;
    }
}

/// <summary>Folds per-folder ACEs into one effective rights set per account.</summary>
public static class EffectiveAccess
{
    public static List<EffectiveEntry> Compute(FolderRecord folder, IPrincipalDirectory directory,
        MembershipResolver resolver)
    {
        var accs = new Dictionary<string, Acc>();

        // Creates an account's accumulator the first time the account is seen. The PrincipalInfo
        // from that first call is kept, so a user first met through a group keeps that lookup's
        // info.
        Acc Get(string sid, PrincipalInfo? info)
        {
            if (!accs.TryGetValue(sid, out var a))
            {
                a = new Acc(info);
                accs[sid] = a;
            }
            return a;
        }

        foreach (var ace in folder.Aces)
        {
            // A SID the directory can't resolve still gets an entry, named from the ACE's recorded
            // name or the SID, with kind Unknown.
            var info = directory.Lookup(ace.Sid) ?? new PrincipalInfo(ace.Sid,
                ace.PrincipalName ?? ace.Sid, PrincipalKind.Unknown, true);
            Apply(Get(ace.Sid, info), ace, via: "direct");

            // Spread a group's grant to every (eventual) member user.
            if (info.Kind == PrincipalKind.Group)
                foreach (var userSid in resolver.ResolveUsers(ace.Sid))
                    if (directory.Lookup(userSid) is { } u)
                        Apply(Get(userSid, u), ace, via: info.Name);
        }

        var entries = new List<EffectiveEntry>();
        foreach (var (sid, acc) in accs)
        {
            // Example: Allow Modify with Deny Delete leaves Modify one bit short, so Simplify
            // falls back to Write.
            // Explicit entries before inherited ones, deny before allow within each, the way NTFS
            // orders them: an explicit allow outlives an inherited deny.
            var effective = (acc.Allow & ~acc.Deny) | (acc.ExplicitAllow & ~acc.ExplicitDeny);
            var level = Rights.Simplify(effective);
            // Accounts with no effective rights are dropped unless they carry a deny, so an
            // account whose rights are fully denied is still reported.
            if (level == AccessLevel.None && acc.Deny == 0) continue;  // nothing to report
            entries.Add(new EffectiveEntry(
                Sid: sid,
                Name: acc.Info.Name,
                Kind: acc.Info.Kind,
                Level: level,
                HasDeny: acc.Deny != 0,
                AnyInherited: acc.AnyInherited,
                Via: string.Join(", ", acc.Via.OrderBy(v => v))));
        }

        return entries.OrderByDescending(e => e.Level).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Every ACE feeds the overall Allow or Deny mask. Non-inherited ones also go into the explicit
    /// masks, which let explicit allows survive inherited denies in Compute. Via collects "direct"
    /// or the granting group's name.
    /// </summary>
    private static void Apply(Acc acc, FolderAce ace, string via)
    {
        if (ace.IsDeny) acc.Deny |= ace.Rights;
        else acc.Allow |= ace.Rights;
        if (!ace.Inherited && ace.IsDeny) acc.ExplicitDeny |= ace.Rights;
        else if (!ace.Inherited) acc.ExplicitAllow |= ace.Rights;
        acc.AnyInherited |= ace.Inherited;
        acc.Via.Add(via);
    }
    /// <summary>
    /// Per-account accumulator for one folder; its masks only ever gain bits, through Apply.
    /// </summary>
    private sealed class Acc(PrincipalInfo info)
    {
        public FileSystemRights Allow;
        public FileSystemRights Deny;
        public FileSystemRights ExplicitAllow;
        public FileSystemRights ExplicitDeny;
        public bool AnyInherited;
        public PrincipalInfo Info = info;
        public HashSet<string> Via = new();
    }
}
