/*
 * Checks the analysis side from folder scan to findings. The scan is run on real temporary
 * folders, and everything after it runs on hand-built FolderRecord lists against a
 * MemoryDirectory. Rights are reduced to an AccessLevel, and groups are expanded to users through
 * MembershipResolver. EffectiveAccess.Compute turns a folder's ACEs into one row per principal.
 * FindingsAnalyzer.Analyze then turns the folders into ranked findings.
 */
namespace AdpCore.Tests;

public class AnalysisTests
{
    /// <summary>
    /// The FolderAce constructor takes deny before rights, unlike this helper, and with the
    /// defaults the entry is an explicit allow.
    /// </summary>
    private static FolderAce Ace(string sid, string? name, PrincipalKind kind, FileSystemRights rights,
        bool deny = false, bool inherited = false) => new(sid, name, kind, deny, rights, inherited);

    [Fact]
    public void Scan_counts_depth_from_each_root_and_records_unreadable_folders()
    {
        var tmp = Directory.CreateTempSubdirectory().FullName;
        // Builds one/a/b/c, then climbs three parents back to "one", so the first root has folders
        // three levels deep below it.
        var first = Directory.CreateDirectory(Path.Combine(tmp, "one", "a", "b", "c")).Parent!.Parent!.Parent!.FullName;
        var second = Directory.CreateDirectory(Path.Combine(tmp, "two")).FullName;
        var progress = new List<int>();

        // With a limit of 2, the root is depth 0 and a and b are kept, but c at depth 3 is
        // dropped; the second root is counted from zero again.
        var records = AclScanner.Scan([first, second], 2, new MemoryDirectory(), progress.Add);

        Assert.Equal(
            [first, Path.Combine(first, "a"), Path.Combine(first, "a", "b"), second],
            records.Select(r => r.Path));
        // The callback gets a running count, one call per record, across both roots.
        Assert.Equal([1, 2, 3, 4], progress);
        // No ACL reads on this host: each folder still gives a record, with the reason.
        Assert.All(records, r => Assert.NotNull(r.Error));
    }

    [Fact]
    public void Simplify_ranks_full_control_above_modify_and_any_write_bit_as_write()
    {
        Assert.Equal(AccessLevel.Full, Rights.Simplify(FileSystemRights.FullControl));
        Assert.Equal(AccessLevel.Modify, Rights.Simplify(FileSystemRights.Modify));
        // CreateFiles is a single write bit, and that alone is enough to rank as Write.
        Assert.Equal(AccessLevel.Write, Rights.Simplify(FileSystemRights.CreateFiles));
        Assert.Equal(AccessLevel.Read, Rights.Simplify(FileSystemRights.ReadAndExecute));
        Assert.Equal(AccessLevel.None, Rights.Simplify(0));
    }

    [Fact]
    public void ResolveUsers_expands_nested_groups_and_ends_on_a_cycle()
    {
        // G1 and G2 contain each other, and G2 also lists a SID the directory doesn't hold, which
        // must add no user.
        var dir = new MemoryDirectory()
            .User("U1", "ann").User("U2", "bob")
            .Group("G1", "staff", "U1", "G2")
            .Group("G2", "team", "U2", "G1", "S-1-5-21-9-9-9-1999");

        // Each user is expected once despite the cycle; Order() is used because the result order
        // isn't part of the contract.
        Assert.Equal(["U1", "U2"], new MembershipResolver(dir).ResolveUsers("G1").Order());
    }

    [Fact]
    public void Compute_spreads_group_grants_to_members_and_takes_denies_off()
    {
        var dir = new MemoryDirectory()
            .User("U1", "ann").User("U2", "bob").User("U3", "cat").User("U4", "dan")
            .Group("G1", "staff", "U1");
        var folder = new FolderRecord
        {
            Path = "/share",
            Aces =
            [
                Ace("G1", "staff", PrincipalKind.Group, FileSystemRights.ReadAndExecute, inherited: true),
                Ace("U2", "bob", PrincipalKind.User, FileSystemRights.Modify),
                Ace("U2", "bob", PrincipalKind.User, FileSystemRights.Delete, deny: true),
                Ace("U3", "cat", PrincipalKind.User, FileSystemRights.FullControl, deny: true),
                // An explicit allow comes before an inherited deny, so the deny takes nothing off.
                Ace("U4", "dan", PrincipalKind.User, FileSystemRights.Modify),
                Ace("U4", "dan", PrincipalKind.User, FileSystemRights.Modify, deny: true, inherited: true),
            ],
        };

        // ToDictionary would throw on a repeated name, so Compute must give one row per principal.
        var rows = EffectiveAccess.Compute(folder, dir, new MembershipResolver(dir)).ToDictionary(e => e.Name);

        // The group itself keeps a row next to its member ann.
        Assert.Equal(["ann", "bob", "cat", "dan", "staff"], rows.Keys.Order());
        // Ann's access comes from the inherited group grant, so her row names the group and
        // carries the inherited flag.
        Assert.Equal(("staff", AccessLevel.Read, true), (rows["ann"].Via, rows["ann"].Level, rows["ann"].AnyInherited));
        Assert.Equal("direct", rows["staff"].Via);
        // Modify with Delete denied still leaves write bits, so bob ranks as Write.
        Assert.Equal((AccessLevel.Write, true), (rows["bob"].Level, rows["bob"].HasDeny));
        // A deny with no allow leaves None, but the deny is still flagged.
        Assert.Equal((AccessLevel.None, true), (rows["cat"].Level, rows["cat"].HasDeny));
        // Dan's deny takes nothing off yet still sets HasDeny.
        Assert.Equal((AccessLevel.Modify, true), (rows["dan"].Level, rows["dan"].HasDeny));
    }

    [Fact]
    public void Analyze_reports_broad_grants_by_what_they_allow()
    {
        const string domainUsers = "S-1-5-21-1-2-3-513";
        var folders = new List<FolderRecord>
        {
            new() { Path = "/w", Aces = [Ace("S-1-1-0", "Everyone", PrincipalKind.WellKnown, FileSystemRights.Modify)] },
            new() { Path = "/r", Aces = [Ace(domainUsers, "Domain Users", PrincipalKind.Group, FileSystemRights.Read)] },
            new()
            {
                Path = "/quiet",
                Aces =
                [
                    Ace("S-1-1-0", "Everyone", PrincipalKind.WellKnown, FileSystemRights.FullControl, inherited: true),
                    Ace("S-1-1-0", "Everyone", PrincipalKind.WellKnown, FileSystemRights.Write, deny: true),
                    Ace(domainUsers, "Domain Users", PrincipalKind.Group, FileSystemRights.Write, deny: true),
                ],
            },
        };
        var dir = new MemoryDirectory();

        // The directory is empty, so only the names and kinds on the ACEs themselves identify
        // Everyone and Domain Users.
        var findings = FindingsAnalyzer.Analyze(folders, dir, new MembershipResolver(dir));

        // A Modify grant to Everyone is High, and a Read grant to Domain Users is Medium. /quiet,
        // which has only an inherited broad allow and broad denies, is expected to give nothing.
        Assert.Equal(
            [(Severity.High, "/w", "Everyone"), (Severity.Medium, "/r", "Domain Users")],
            findings.Select(f => (f.Severity, f.Path, f.Subject)));
        Assert.All(findings, f => Assert.Equal("broad-grant", f.Rule));
    }

    [Fact]
    public void Analyze_flags_stale_direct_disabled_and_unreadable_folders_high_first()
    {
        // The disabled user D1 reaches /b twice, through G1 directly and through G2, which nests
        // G1.
        var dir = new MemoryDirectory()
            .User("U1", "ann").User("D1", "old", enabled: false)
            .Group("G1", "staff", "D1").Group("G2", "team", "G1");
        var folders = new List<FolderRecord>
        {
            new() { Path = "/a", Error = "access denied" },
            new()
            {
                Path = "/b",
                InheritanceProtected = true,
                Aces =
                [
                    Ace("S-1-5-21-4-5-6-1104", null, PrincipalKind.Unknown, FileSystemRights.Read),
                    Ace("U1", "ann", PrincipalKind.User, FileSystemRights.Read),
                    Ace("G1", "staff", PrincipalKind.Group, FileSystemRights.Read),
                    Ace("G2", "team", PrincipalKind.Group, FileSystemRights.Modify),
                ],
            },
            new() { Path = "/c", Aces = [Ace("S-1-1-0", "Everyone", PrincipalKind.WellKnown, FileSystemRights.Write)] },
        };

        var findings = FindingsAnalyzer.Analyze(folders, dir, new MembershipResolver(dir));

        // /c is listed last but its finding comes first, so the order follows severity and not
        // folder order.
        Assert.Equal(
            [
                ("broad-grant", "/c"),
                ("inheritance-broken", "/b"), ("orphaned-sid", "/b"), ("disabled-user-access", "/b"),
                ("could-not-audit", "/a"), ("direct-user-ace", "/b"),
            ],
            findings.Select(f => (f.Rule, f.Path)));
        // Single requires one disabled-user finding even though D1 is reached by two paths.
        Assert.Equal("old", findings.Single(f => f.Rule == "disabled-user-access").Subject);
    }
}
