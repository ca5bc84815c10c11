using System.Security.AccessControl;

namespace AdpCore;

/// <summary>
/// Heuristic findings layered on top of the raw folder permissions.
/// </summary>
public static class FindingsAnalyzer
{
    private static readonly Dictionary<string, string> BroadSids = new()
    {
        ["S-1-1-0"] = "Everyone",
        ["S-1-5-11"] = "Authenticated Users",
        ["S-1-5-32-545"] = "Users (built-in)",
    };

    /// <summary>
    /// Domain Users via its well-known RID pattern — checkable without a directory lookup, so it
    /// still fires offline.
    /// </summary>
    private static bool IsDomainUsers(FolderAce ace) =>
        ace.Sid.StartsWith("S-1-5-21-", StringComparison.Ordinal) && ace.Sid.EndsWith("-513", StringComparison.Ordinal);

    public static List<Finding> Analyze(List<FolderRecord> folders, IPrincipalDirectory directory,
        MembershipResolver resolver)
    {
        var findings = new List<Finding>();
        // Keyed by folder and SID, so a disabled user reached through several grants on one folder
        // is reported once.
        var disabledSeen = new HashSet<(string Path, string Sid)>();

        foreach (var folder in folders)
        {
            if (folder.Error is not null)
            {
                findings.Add(new Finding(Severity.Info, "could-not-audit", folder.Path, folder.Path,
                    $"folder could not be audited: {folder.Error}"));
                continue;
            }

            // A folder-level finding for breaking inheritance.
            if (folder.InheritanceProtected)
                findings.Add(new Finding(Severity.Medium, "inheritance-broken", folder.Path, folder.Path,
                    "permission inheritance is disabled here — this branch no longer follows the parent's rules"));

            foreach (var ace in folder.Aces)
            {
                // Explicit (non-inherited) grants are where drift lives.
                // Inherited ACEs are noise at every level of a deep tree.
                if (ace.Inherited) continue;

                // && binds tighter than ||, so a listed broad SID enters here even as a deny,
                // while Domain Users only enters as an allow. Denies are filtered inside.
                if (BroadSids.TryGetValue(ace.Sid, out var broad) || IsDomainUsers(ace) && !ace.IsDeny)
                {
                    // TryGetValue leaves broad null on a miss, so only the Domain Users case takes
                    // this name.
                    broad ??= "Domain Users";
                    if (!ace.IsDeny)
                    {
                        var write = Rights.GrantsWrite(ace.Rights);
                        findings.Add(new Finding(
                            write ? Severity.High : Severity.Medium,
                            "broad-grant", folder.Path, broad,
                            write
                                ? $"{broad} can WRITE here ({Rights.Simplify(ace.Rights)})"
                                : $"{broad} can read here"));
                    }
                }

                // Matches what ReadFolder stores when the SID resolved to no name at all.
                if (ace.PrincipalName is null && ace.Kind == PrincipalKind.Unknown)
                    findings.Add(new Finding(Severity.Medium, "orphaned-sid", folder.Path, ace.Sid,
                        "permission granted to a deleted account (orphaned SID) — remove the stale entry"));

                // A direct user grant bypasses group-based access management.
                if (ace.Kind == PrincipalKind.User && !ace.IsDeny)
                    findings.Add(new Finding(Severity.Info, "direct-user-ace", folder.Path,
                        ace.PrincipalName ?? ace.Sid,
                        "permission granted directly to a user — prefer group-based access for auditability"));

                // Deny entries grant nothing, so they can't give a disabled account access.
                if (ace.IsDeny)
                    continue;

                // Disabled accounts that still hold access, direct or through a group.
                var holders = ace.Kind switch
                {
                    PrincipalKind.User => [ace.Sid],
                    PrincipalKind.Group => resolver.ResolveUsers(ace.Sid),
                    _ => (IEnumerable<string>)[],
                };
                foreach (var sid in holders)
                {
                    // Only accounts explicitly marked disabled count. Unresolved SIDs are skipped.
                    if (directory.Lookup(sid) is not { Kind: PrincipalKind.User, Enabled: false } info) continue;
                    if (disabledSeen.Add((folder.Path, sid)))
                        findings.Add(new Finding(Severity.Medium, "disabled-user-access", folder.Path,
                            info.Name, "a disabled account still holds access here — remove it from the grant path"));
                }
            }
        }

        // Highest severity first, then where in the tree it is.
        return findings.OrderBy(f => f.Severity).ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
