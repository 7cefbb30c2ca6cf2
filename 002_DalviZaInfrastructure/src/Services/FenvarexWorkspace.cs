/*
 * Builds the per-requirement rows the UI lists for the non-demo pharmacy, creating that pharmacy
 * on first use. RequirementRows calls EnsurePharmacy, then loads requirements, states, evidence
 * and task counts, users and display titles in a few bulk queries and joins them in memory. One
 * DbContext is shared, so a pharmacy insert is saved on the same context the reads use.
 */
using Microsoft.EntityFrameworkCore;
using DalviZa.Application;
using DalviZa.Domain;
using DalviZa.Domain.Entities;
using DalviZa.Domain.Services;
using DalviZa.Infrastructure.Persistence;
using DalviZa.Infrastructure.Storage;

namespace DalviZa.Infrastructure.Services;

/// <summary>Shared read/write operations the UI surfaces go through.</summary>
public partial class FenvarexWorkspace(FenvarexDbContext db, AttachmentStore store, AuditService audit, ICorpusIndexer? indexer = null)
{
    private FenvarexDbContext dbContext = db;
    private AttachmentStore attachmentStore = store;
    private AuditService auditService = audit;
    private ICorpusIndexer? corpusIndexer = indexer;
    private List<DisplayTitle>? _displayTitlesCache;

    /// <summary>
    /// Returns the first pharmacy whose IsDemo matches the flag; only when none exists does it add
    /// one with fixed defaults and save at once, so later calls find it and the returned entity
    /// already has its key.
    /// </summary>
    public Pharmacy EnsurePharmacy(bool demo = false)
    {
        var existing = dbContext.Pharmacies.FirstOrDefault(p => p.IsDemo == demo);
        if (existing is not null) return existing;

        var p = new Pharmacy
        {
            Name = demo ? "DEMO ONLY — Example Lane Pharmacy" : "Your pharmacy",
            Jurisdiction = "VIC",
            TimeZoneId = "Australia/Melbourne",
            IsDemo = demo
        };
        dbContext.Pharmacies.Add(p);
        dbContext.SaveChanges();
        return p;
    }

    public List<RequirementRow> RequirementRows(UserSession session)
    {
        // This can write: on an empty database it inserts and saves the pharmacy before any read
        // below.
        var ph = EnsurePharmacy();
        // Materialise the reference data first (one small, stable query), THEN
        // build the rows in memory instead of running a correlated subquery per
        // requirement.
        var requirements = dbContext.Requirements.AsNoTracking().ToList();
        // The ToDictionary below throws if two states for this pharmacy share a RequirementId, so
        // one state per requirement is assumed.
        var states = dbContext.RequirementStates.AsNoTracking()
            .Where(x => x.PharmacyId == ph.Id).ToList();

        // Index states by requirement once, in memory.
        var stateByReq = states.ToDictionary(s => s.RequirementId, s => s);

        // Evidence / tasks: one GROUP BY each, not a per-row subquery.
        var evidenceByReq = dbContext.EvidenceLinks.AsNoTracking().Where(l => (int)l.State != 3)
            .GroupBy(l => l.RequirementId).Select(g => new { RequirementId = g.Key, Count = g.Count() })
            .ToDictionary(x => x.RequirementId, x => x.Count);
        var tasksByReq = dbContext.Tasks.AsNoTracking().Where(t => t.RequirementId != null && t.State == 0)
            .GroupBy(t => t.RequirementId!.Value).Select(g => new { RequirementId = g.Key, Count = g.Count() })
            .ToDictionary(x => x.RequirementId, x => x.Count);

        var users = dbContext.Users.AsNoTracking().ToDictionary(u => u.Id, u => u.DisplayName);

        // Display titles keyed by requirement id, so the per-row lookup below
        // stays an in-memory dictionary hit.
        var titlesByRef = DisplayTitles().ToDictionary(t => t.Id, t => t);

        var rows = new List<RequirementRow>();
        foreach (var r in requirements)
        {
            // A requirement with no saved state still gets a row: Unknown applicability,
            // NotStarted, unassigned owner and empty next action.
            stateByReq.TryGetValue(r.Id, out var s);
            // This is an indexer, not TryGetValue, so every requirement id needs a display title
            // or this throws.
            var title = titlesByRef[r.Id.ToString()];
            // Missing keys give 0, so a requirement with no counted evidence links shows 0.
            var evidenceCount = evidenceByReq.GetValueOrDefault(r.Id);
            var openTasks = tasksByReq.GetValueOrDefault(r.Id);
            // The owner is empty when unassigned, otherwise the user's DisplayName, or "(unknown)"
            // when no user has that OwnerUserId.
            rows.Add(s is null
                ? new RequirementRow(r.Id, r.RefKind, r.Ref, r.Title, r.Domain,
                    Applicability.Unknown, RequirementReadiness.NotStarted, "", true, "",
                    evidenceCount, openTasks, title.Title, title.Area, title.KindLabel, title.DomainLabel, title.AreaHueKey)
                : new RequirementRow(r.Id, r.RefKind, r.Ref, r.Title, r.Domain,
                    s.Applicability, s.Readiness,
                    s.OwnerUnassigned ? "" : users.GetValueOrDefault(s.OwnerUserId, "(unknown)"),
                    s.OwnerUnassigned, s.NextAction,
                    evidenceCount, openTasks, title.Title, title.Area, title.KindLabel, title.DomainLabel, title.AreaHueKey));
        }
        return rows;
    }
}
