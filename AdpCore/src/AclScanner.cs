/*
 * Builds a flat list of folder permission records by walking each root directory depth-first. For
 * each folder it reads the owner and the access rules and resolves every SID through the supplied
 * principal directory. Scan starts one walk per root, and Walk adds the current folder's record
 * before it descends. ReadFolder turns a folder's security descriptor into a FolderRecord and puts
 * any failure into the record's Error instead of throwing.
 */
using System.Security.AccessControl;

namespace AdpCore;

/// <summary>Walks a directory tree and reads each folder's ACL into plain records.</summary>
public static class AclScanner
{
    /// <summary>
    /// Roots are walked in the order given and their records are appended to one list. Depth starts
    /// at zero at each root, so maxDepth 0 yields only the roots and maxDepth 1 adds their direct
    /// children. onProgress receives the running record count after each folder.
    /// </summary>
    public static List<FolderRecord> Scan(IEnumerable<string> roots, int maxDepth,
        IPrincipalDirectory directory, Action<int>? onProgress = null)
    {
        var records = new List<FolderRecord>();
        foreach (var root in roots)
        {
            Walk(new DirectoryInfo(root), 0, maxDepth, directory, records, onProgress);
        }
        return records;
    }

    private static void Walk(DirectoryInfo dir, int depth, int maxDepth,
        IPrincipalDirectory directory, List<FolderRecord> records, Action<int>? onProgress)
    {
        // Adding the record before listing children means a folder that can't be listed still
        // appears, with whatever ReadFolder could read.
        records.Add(ReadFolder(dir, directory));
        onProgress?.Invoke(records.Count);

        if (depth >= maxDepth) return;

        DirectoryInfo[] children;
        try { children = dir.GetDirectories(); }
        catch (Exception) { return; }   // no read rights on the folder itself — the record above says so

        foreach (var child in children)
        {
            if ((child.Attributes & FileAttributes.ReparsePoint) != 0) continue;  // don't follow junctions
            Walk(child, depth + 1, maxDepth, directory, records, onProgress);
        }
    }

    public static FolderRecord ReadFolder(DirectoryInfo dir, IPrincipalDirectory directory)
    {
        try
        {
            var security = dir.GetAccessControl(
                AccessControlSections.Access | AccessControlSections.Owner);

            string? ownerSid = null, ownerName = null;
            // Owner errors are caught separately, so an unreadable owner leaves both owner fields
            // null without losing the access rules.
            try
            {
                ownerSid = security.GetOwner(typeof(System.Security.Principal.SecurityIdentifier))?.Value;
                if (ownerSid is not null) ownerName = directory.Lookup(ownerSid)?.Name;
            }
            catch { /* owner unreadable — leave it null */ }

            var aces = new List<FolderAce>();
            // Explicit and inherited rules are both read, as SIDs rather than account names, so
            // each rule's name comes only from the directory lookup.
            var rules = security.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier));
            foreach (FileSystemAccessRule rule in rules)
            {
                var sid = rule.IdentityReference.Value;
                var principal = directory.Lookup(sid);
                aces.Add(new FolderAce(
                    Sid: sid,
                    PrincipalName: principal?.Name,
                    Kind: principal?.Kind ?? PrincipalKind.Unknown,
                    IsDeny: rule.AccessControlType == AccessControlType.Deny,
                    Rights: rule.FileSystemRights,
                    Inherited: rule.IsInherited));
            }

            return new FolderRecord
            {
                Path = dir.FullName,
                OwnerSid = ownerSid,
                OwnerName = ownerName,
                InheritanceProtected = security.AreAccessRulesProtected,
                Aces = aces,
            };
        }
        catch (Exception ex)
        {
            return new FolderRecord { Path = dir.FullName, Error = ex.Message };
        }
    }
}
