using System.Text.Json;
using DalviZa.Domain.Entities;
using DalviZa.Domain.Services;

namespace DalviZa.Infrastructure.Seed;

/// <summary>
/// The semantic title layer, sourced from the repo root. Display titles come
/// from the editorial JSON (<c>seed/display-titles.json</c>), bridged through
/// <c>seed/requirements.json</c> to a <c>refKind|sourceDoc|ref</c> tuple key,
/// so each requirement resolves to the editorial text of its catalogue entry.
/// Requirements without an editorial entry are left to the Domain resolver.
/// </summary>
public static class DisplayTitleSources
{
    /// <summary>
    /// Guards the check-and-reload in EnsureLoaded, so concurrent readers never see a half-built
    /// pair of collections.
    /// </summary>
    private static readonly object Lock = new();
    /// <summary>
    /// The root the current collections were loaded from; a changed RepoRootHint forces a reload on
    /// the next access.
    /// </summary>
    private static string _loadedFrom = "";

    /// <summary>Tuple key → editorial title text.</summary>
    public static IReadOnlyDictionary<string, string> TupleTitles
    {
        get { EnsureLoaded(); return _tupleTitles!; }
    }

    /// <summary>Ids of editorial items marked unreviewed in the editorial
    /// file.</summary>
    public static IReadOnlySet<string> UnreviewedSeedIds
    {
        get { EnsureLoaded(); return _unreviewedSeedIds!; }
    }

    private static Dictionary<string, string>? _tupleTitles;
    private static HashSet<string>? _unreviewedSeedIds;

    /// <summary>
    /// Repo root holding seed/. Defaults to walking up from the app's base
    /// directory; a caller may set this to pin the sources the titles are
    /// loaded from.
    /// </summary>
    public static string? RepoRootHint { get; set; }
    /// <summary>
    /// Returns "" when no ancestor holds seed/ or the walk throws, which leaves the titles empty
    /// rather than failing.
    /// </summary>
    private static string FindRepoRoot()
    {
        // Walk up from the app's base directory rather than trusting a fixed
        // ../../../ offset — the output layout (bin/<Configuration>/<TFM>)
        // depends on the build configuration.
        try
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir is not null
                   && !Directory.Exists(Path.Combine(dir.FullName, "seed"))) dir = dir.Parent;
            return dir?.FullName ?? "";
        }
        catch { return ""; }
    }

    public static List<DisplayTitle> ResolveAll(IEnumerable<Requirement> requirements)
    {
        IReadOnlyDictionary<string, string> tuple = TupleTitles;
        var byId = new Dictionary<string, string>();
        foreach (var r in requirements)
        {
            // Built the same way as the catalogue keys and lower-cased, so the lookup matches
            // regardless of the case of RefKind, SourceDocFile or Ref.
            string tupleKey = $"{r.RefKind}|{r.SourceDocFile}|{r.Ref}".ToLowerInvariant();
            // A requirement with no editorial tuple is simply absent from byId and falls through
            // to the domain resolver.
            if (tuple.TryGetValue(tupleKey, out var ed)) byId[r.Id.ToString()] = ed;
        }
        // Pure domain resolution.
        return RequirementDisplay.Resolve(requirements, byId);
    }

    private static void EnsureLoaded()
    {
        lock (Lock)
        {
            string root = RepoRootHint ?? FindRepoRoot();
            // The reload check runs on every property access, so changing the root takes effect
            // without a restart.
            if (_tupleTitles is not null && _loadedFrom == root) return;
            _loadedFrom = root;

            // Reset before the file checks, so a missing file yields empty collections instead of
            // stale ones from the previous root.
            _tupleTitles = [];
            _unreviewedSeedIds = [];
            string edPath = Path.Combine(root, "seed", "display-titles.json");
            string catalogue = Path.Combine(root, "seed", "requirements.json");
            if (!File.Exists(edPath) || !File.Exists(catalogue)) return;
            try
            {
                var editorial = RequirementDisplay.ParseEditorialJson(File.ReadAllText(edPath));
                _unreviewedSeedIds = RequirementDisplay.ParseEditorialUnreviewed(File.ReadAllText(edPath));
                // The unreviewed ids are kept even when there are no editorial titles.
                if (editorial.Count == 0) return;
                using var doc = JsonDocument.Parse(File.ReadAllText(catalogue),
                    new JsonDocumentOptions { AllowTrailingCommas = true });
                // The catalogue may be a bare array or an object with a "requirements" array; any
                // other shape throws a non-JSON exception that this catch does not handle.
                var items = doc.RootElement.ValueKind == JsonValueKind.Array
                    ? doc.RootElement
                    : doc.RootElement.GetProperty("requirements");
                var t = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in items.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    string id = item.TryGetProperty("id", out var iv) && iv.ValueKind == JsonValueKind.String ? iv.GetString() ?? "" : "";
                    // Catalogue items without a string id or an editorial entry add no key; a
                    // later item with the same tuple overwrites an earlier one.
                    if (id == "" || !editorial.TryGetValue(id, out var text)) continue;
                    string refKind = item.TryGetProperty("refKind", out var rk) ? rk.GetString() ?? "" : "";
                    string sourceDoc = item.TryGetProperty("sourceDoc", out var sd) ? sd.GetString() ?? "" : "";
                    string reference = item.TryGetProperty("ref", out var rf) ? rf.GetString() ?? "" : "";
                    t[$"{refKind}|{sourceDoc}|{reference}".ToLowerInvariant()] = text;
                }
                // Assigned only after the whole catalogue parses, so a mid-file JsonException
                // never leaves a partial dictionary.
                _tupleTitles = t;
            }
            catch (JsonException)
            {
                // Malformed externalised files safe-degrade to no overrides.
                _tupleTitles = [];
                _unreviewedSeedIds = [];
            }
        }
    }
}
