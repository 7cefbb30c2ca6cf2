/*
 * Maps the application's entities to database tables and sets their indexes, column lengths and
 * relationships. DatabaseBootstrapper.Prepare opens this context's connection and then calls
 * Migrate(), so the schema built here reaches a database only through migrations. Unique indexes
 * stop duplicate rows when SaveChanges runs, and one cascade rule removes a requirement's evidence
 * examples along with it.
 */
using DalviZa.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace DalviZa.Infrastructure.Persistence;

/// <summary>EF Core context for the application database.</summary>
public class FenvarexDbContext : DbContext
{
    /// <summary>
    /// The caller supplies the options, so the provider and connection string are chosen outside
    /// this class; DesignTimeFactory, for example, builds SQLite options for the EF tooling.
    /// </summary>
    public FenvarexDbContext(DbContextOptions<FenvarexDbContext> options) : base(options) { }

    public DbSet<Pharmacy> Pharmacies => Set<Pharmacy>();
    public DbSet<AppUser> Users => Set<AppUser>();
    /// <summary>
    /// By EF convention this property's name becomes the table name. DatabaseBootstrapper treats an
    /// existing "Requirements" table with no migration history as a legacy database, so renaming
    /// this property changes that check.
    /// </summary>
    public DbSet<Requirement> Requirements => Set<Requirement>();
    public DbSet<RequirementEvidenceExample> RequirementEvidenceExamples => Set<RequirementEvidenceExample>();
    public DbSet<RequirementState> RequirementStates => Set<RequirementState>();
    public DbSet<EvidenceItem> EvidenceItems => Set<EvidenceItem>();
    public DbSet<EvidenceLink> EvidenceLinks => Set<EvidenceLink>();
    public DbSet<TaskItem> Tasks => Set<TaskItem>();
    public DbSet<SourceDocument> SourceDocuments => Set<SourceDocument>();
    public DbSet<InterpretationIssue> InterpretationIssues => Set<InterpretationIssue>();
    public DbSet<AuditEvent> AuditEvents => Set<AuditEvent>();
    public DbSet<PrintJob> PrintJobs => Set<PrintJob>();
    public DbSet<PrintPreset> PrintPresets => Set<PrintPreset>();
    public DbSet<RecurringTaskDef> RecurringTaskDefs => Set<RecurringTaskDef>();
    public DbSet<Equipment> Equipment => Set<Equipment>();
    public DbSet<Incident> Incidents => Set<Incident>();
    public DbSet<StaffMember> StaffMembers => Set<StaffMember>();
    public DbSet<PolicyAcknowledgement> PolicyAcknowledgements => Set<PolicyAcknowledgement>();
    public DbSet<CompoundSupplier> CompoundSuppliers => Set<CompoundSupplier>();
    public DbSet<ProductRecall> ProductRecalls => Set<ProductRecall>();
    public DbSet<PotencyRecord> PotencyRecords => Set<PotencyRecord>();
    public DbSet<AssessmentEvent> AssessmentEvents => Set<AssessmentEvent>();
    public DbSet<Finding> Findings => Set<Finding>();
    public DbSet<FolioBatch> FolioBatches => Set<FolioBatch>();
    public DbSet<FolioItem> FolioItems => Set<FolioItem>();

    /// <summary>
    /// A change to this model affects existing databases only after a new migration is added,
    /// because Prepare applies the schema through Migrate().
    /// </summary>
    protected override void OnModelCreating(ModelBuilder mb)
    {
        mb.Entity<Requirement>(e =>
        {
            // Ref must be unique within its RefKind, not across all kinds: ("A", "1.2") and ("B",
            // "1.2") can both exist, but inserting a second ("A", "1.2") fails on save.
            e.HasIndex(x => new { x.RefKind, x.Ref }).IsUnique();
            e.HasIndex(x => x.Domain);
            // The examples have no navigation back to Requirement. Deleting a Requirement also
            // deletes its examples through the cascade on RequirementId.
            e.HasMany(x => x.EvidenceExamples)
             .WithOne()
             .HasForeignKey(x => x.RequirementId)
             .OnDelete(DeleteBehavior.Cascade);
            // These lengths shape the model and the migrations. SQLite does not enforce declared
            // text lengths by itself.
            e.Property(x => x.Ref).HasMaxLength(80);
            e.Property(x => x.Title).HasMaxLength(300);
            e.Property(x => x.WordingExcerpt).HasMaxLength(600);
        });
        mb.Entity<RequirementEvidenceExample>(e =>
        {
            e.Property(x => x.Text).HasMaxLength(300);
        });
        mb.Entity<RequirementState>(e =>
        {
            // Each pharmacy can hold at most one state row per requirement, so code that updates a
            // state should find the existing row rather than add a new one.
            e.HasIndex(x => new { x.PharmacyId, x.RequirementId }).IsUnique();
            e.Property(x => x.Notes).HasMaxLength(4000);
            e.Property(x => x.ExternalOutcomeRef).HasMaxLength(200);
        });
        mb.Entity<EvidenceItem>(e =>
        {
            // This index is not unique, so the same content hash can appear on several evidence
            // items. It only speeds up lookups by hash.
            e.HasIndex(x => x.Sha256);
            e.Property(x => x.Title).HasMaxLength(300);
            e.Property(x => x.PatientDataAttestation).HasMaxLength(500);
        });
        mb.Entity<EvidenceLink>(e =>
        {
            // The unique pair stops the same evidence item from being linked to the same
            // requirement twice. The separate RequirementId index serves lookups by requirement,
            // because the composite index leads with EvidenceItemId.
            e.HasIndex(x => new { x.EvidenceItemId, x.RequirementId }).IsUnique();
            e.HasIndex(x => x.RequirementId);
        });
        mb.Entity<TaskItem>(e =>
        {
            // State comes first in this index, so it fits queries that filter by state and then
            // filter or sort by due date.
            e.HasIndex(x => new { x.State, x.DueDate });
            // Idempotency guard: one auto-generated occurrence per (def, local calendar day).
            e.HasIndex(x => new { x.RecurrenceDefId, x.OccurrenceDate }).IsUnique();
            e.Property(x => x.Title).HasMaxLength(300);
            e.Property(x => x.CompletionNote).HasMaxLength(2000);
        });
        // User names are unique under the column's collation. With SQLite's default binary
        // collation, "Ann" and "ann" count as different names.
        mb.Entity<AppUser>(e => e.HasIndex(x => x.UserName).IsUnique());
        mb.Entity<SourceDocument>(e => e.HasIndex(x => x.Sha256Hex));
        // A second issue with the same Key is rejected on save.
        mb.Entity<InterpretationIssue>(e => e.HasIndex(x => x.Key).IsUnique());
        mb.Entity<AuditEvent>(e =>
        {
            e.Property(x => x.Details).HasMaxLength(2000);
            e.Property(x => x.Digest).HasMaxLength(70);
            e.Property(x => x.PreviousDigest).HasMaxLength(70);
        });
        mb.Entity<PrintJob>(e => e.Property(x => x.Title).HasMaxLength(300));
        mb.Entity<PrintPreset>(e => e.Property(x => x.Name).HasMaxLength(120));
        mb.Entity<Pharmacy>(e => e.Property(x => x.Name).HasMaxLength(200));
        mb.Entity<RecurringTaskDef>(e =>
        {
            e.Property(x => x.Title).HasMaxLength(300);
            e.Property(x => x.Details).HasMaxLength(2000);
        });
        mb.Entity<Equipment>(e =>
        {
            e.Property(x => x.Name).HasMaxLength(200);
            e.Property(x => x.Notes).HasMaxLength(2000);
        });
        mb.Entity<Incident>(e =>
        {
            e.Property(x => x.Description).HasMaxLength(4000);
            e.Property(x => x.CorrectiveAction).HasMaxLength(4000);
        });
        mb.Entity<StaffMember>(e =>
        {
            e.Property(x => x.Name).HasMaxLength(200);
            e.Property(x => x.Notes).HasMaxLength(2000);
        });
        mb.Entity<PolicyAcknowledgement>(e =>
        {
            // One acknowledgement per (person, policy, version) — re-ack is upsert-by-unique-key.
            e.HasIndex(x => new { x.StaffMemberId, x.PolicyName, x.PolicyVersion }).IsUnique();
        });
        mb.Entity<FolioItem>(e =>
        {
            e.HasIndex(x => x.SourceSha256); // duplicate detection across batches + lineage
            e.HasIndex(x => x.BatchId);
            e.Property(x => x.SourceRelativePath).HasMaxLength(600);
            // EvidenceItem has no collection of folio items, so the relationship can only be
            // navigated from the FolioItem side.
            e.HasOne(x => x.EvidenceItem).WithMany().HasForeignKey(x => x.EvidenceItemId);
        });
        mb.Entity<FolioBatch>(e =>
        {
            e.Property(x => x.SourceDirectory).HasMaxLength(800);
            e.Property(x => x.OutputDirectory).HasMaxLength(800);
            e.Property(x => x.ModeDescription).HasMaxLength(400);
        });
    }
}
