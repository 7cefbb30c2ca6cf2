/*
 * Checks the start-up import of the repository's own seed pack. One SeedImporter run fills every
 * requirement kind, the interpretation issues, stored source documents, page anchors, display
 * titles and the search index, and a second run adds nothing. RepoRoot is shared with the other
 * test classes to find the seed, stubs and vendored files.
 */
using DalviZa.Domain;
using DalviZa.Infrastructure.Seed;
using DalviZa.Infrastructure.Services;

namespace DalviZa.Tests.Infrastructure;

public class SeedPackTests
{
    /// <summary>The repository root, found the way App.FindRepoRoot finds it.</summary>
    public static string RepoRoot()
    {
        // Walks up from the test binaries' folder to the first folder that holds both seed and
        // docs. If no such folder exists, dir ends as null and dir! throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !(Directory.Exists(Path.Combine(dir.FullName, "seed")) && Directory.Exists(Path.Combine(dir.FullName, "docs"))))
            dir = dir.Parent;
        return dir!.FullName;
    }

    [Fact]
    public void Start_up_import_fills_every_kind_issues_sources_anchors_titles_and_index_once()
    {
        using var w = new Workbench();
        var seeds = new SeedImporter(w.Db, w.Store, w.Audit, RepoRoot());
        // Points DisplayTitleSources at the real repository before the import runs.
        DisplayTitleSources.RepoRootHint = RepoRoot();
        seeds.ImportAll();
        w.Search.EnsureIndex();
        w.Search.RebuildIndex();

        // Every RefKind value must occur in the seed at least once.
        Assert.Equal(Enum.GetValues<RefKind>().ToHashSet(), w.Db.Requirements.Select(r => r.RefKind).Distinct().ToHashSet());
        Assert.Equal(3, w.Db.Requirements.Count(r => r.RefKind == RefKind.Surveillance));
        Assert.Equal(new[] { "ISSUE-CANCELWINDOW", "ISSUE-MIDCYCLE", "ISSUE-POTENCY" }, w.Db.InterpretationIssues.Select(i => i.Key).OrderBy(k => k).ToArray());
        var docs = w.Db.SourceDocuments.ToList();
        Assert.Equal(6, docs.Count);
        Assert.All(docs, d => Assert.True(File.Exists(w.Store.AbsolutePath(d.StoredRelativePath))));
        var incident = w.Db.Requirements.Single(r => r.Ref == "1.1.2.4");
        Assert.Equal((1, true), (incident.AnchorPage, incident.AnchorVerified));
        Assert.Contains(w.Workspace.DisplayTitles(), t => t.RefCode == "1.1.2.4" && t.Title == "Record and review dispensing incidents");
        Assert.Contains(w.Search.Query("refrigerator"), r => r.RefCode == "2.3.1");

        // Counts from four tables are taken and compared after a second import, which must add no
        // rows.
        var counts = (w.Db.Requirements.Count(), w.Db.SourceDocuments.Count(), w.Db.InterpretationIssues.Count(), w.Db.RequirementEvidenceExamples.Count());
        new SeedImporter(w.Db, w.Store, w.Audit, RepoRoot()).ImportAll();
        Assert.Equal(counts, (w.Db.Requirements.Count(), w.Db.SourceDocuments.Count(), w.Db.InterpretationIssues.Count(), w.Db.RequirementEvidenceExamples.Count()));
    }
}
