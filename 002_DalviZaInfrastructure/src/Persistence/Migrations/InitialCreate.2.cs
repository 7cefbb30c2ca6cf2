using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DalviZa.Infrastructure.Persistence.Migrations;

[DbContext(typeof(FenvarexDbContext))]
[Migration("20261019142616_InitialCreate")]
public partial class InitialCreate : Migration
{
    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        modelBuilder.HasAnnotation("ProductVersion", "10.0.13");

        modelBuilder.Entity("DalviZa.Domain.Entities.AppUser", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedAtUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("DisplayName")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<bool>("IsActive")
                    .HasColumnType("INTEGER");

                b.Property<string>("PassphraseHash")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("PassphraseIterations")
                    .HasColumnType("INTEGER");

                b.Property<string>("PassphraseSalt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("Role")
                    .HasColumnType("INTEGER");

                b.Property<string>("UserName")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("UserName")
                    .IsUnique();

                b.ToTable("Users");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.AssessmentEvent", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedAtUtc")
                    .HasColumnType("TEXT");

                b.Property<Guid>("CreatedByUserId")
                    .HasColumnType("TEXT");

                b.Property<string>("Kind")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Note")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("OutcomeRef")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<DateOnly>("ScheduledDate")
                    .HasColumnType("TEXT");

                b.Property<string>("State")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("AssessmentEvents");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.AuditEvent", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<string>("Action")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("ActorName")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<Guid?>("ActorUserId")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("AtUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("Details")
                    .IsRequired()
                    .HasMaxLength(2000)
                    .HasColumnType("TEXT");

                b.Property<string>("Digest")
                    .IsRequired()
                    .HasMaxLength(70)
                    .HasColumnType("TEXT");

                b.Property<string>("EntityId")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("EntityType")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("PreviousDigest")
                    .IsRequired()
                    .HasMaxLength(70)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("AuditEvents");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.CompoundSupplier", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<bool>("Active")
                    .HasColumnType("INTEGER");

                b.Property<DateTime>("CreatedAtUtc")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("EvidenceItemId")
                    .HasColumnType("TEXT");

                b.Property<DateOnly?>("LastReviewed")
                    .HasColumnType("TEXT");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("RegistrationNote")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Supplies")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("CompoundSuppliers");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.Equipment", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<DateOnly?>("CalibrationDue")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("CalibrationTaskDefId")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedAtUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("Location")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Model")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("Notes")
                    .IsRequired()
                    .HasMaxLength(2000)
                    .HasColumnType("TEXT");

                b.Property<string>("Serial")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("State")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("Equipment");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.EvidenceItem", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<bool>("ContainsPatientData")
                    .HasColumnType("INTEGER");

                b.Property<DateTime>("CreatedAtUtc")
                    .HasColumnType("TEXT");

                b.Property<Guid>("CreatedByUserId")
                    .HasColumnType("TEXT");

                b.Property<DateOnly?>("EffectiveFrom")
                    .HasColumnType("TEXT");

                b.Property<DateOnly?>("EffectiveTo")
                    .HasColumnType("TEXT");

                b.Property<string>("ExpiresHintText")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<long>("FileBytes")
                    .HasColumnType("INTEGER");

                b.Property<string>("FileName")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("Kind")
                    .HasColumnType("INTEGER");

                b.Property<string>("MimeType")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("PatientDataAttestation")
                    .IsRequired()
                    .HasMaxLength(500)
                    .HasColumnType("TEXT");

                b.Property<string>("ReviewNote")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("ReviewState")
                    .HasColumnType("INTEGER");

                b.Property<DateTime?>("ReviewedAtUtc")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("ReviewerUserId")
                    .HasColumnType("TEXT");

                b.Property<string>("Sha256")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("StoredRelativePath")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<Guid?>("SupersededById")
                    .HasColumnType("TEXT");

                b.Property<string>("SupersededReason")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Title")
                    .IsRequired()
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("Sha256");

                b.ToTable("EvidenceItems");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.EvidenceLink", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedAtUtc")
                    .HasColumnType("TEXT");

                b.Property<Guid>("CreatedByUserId")
                    .HasColumnType("TEXT");

                b.Property<Guid>("EvidenceItemId")
                    .HasColumnType("TEXT");

                b.Property<DateOnly?>("PeriodFrom")
                    .HasColumnType("TEXT");

                b.Property<DateOnly?>("PeriodTo")
                    .HasColumnType("TEXT");

                b.Property<string>("Rationale")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<Guid>("RequirementId")
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("ReviewedAtUtc")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("ReviewedByUserId")
                    .HasColumnType("TEXT");

                b.Property<string>("Scope")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("State")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.HasIndex("RequirementId");

                b.HasIndex("EvidenceItemId", "RequirementId")
                    .IsUnique();

                b.ToTable("EvidenceLinks");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.Finding", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<string>("CorrectiveAction")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedAtUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("Description")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<Guid>("EventId")
                    .HasColumnType("TEXT");

                b.Property<Guid>("OwnerUserId")
                    .HasColumnType("TEXT");

                b.Property<string>("RequirementRef")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Severity")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("State")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<DateTime>("UpdatedAtUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("Findings");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.FolioBatch", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<Guid>("CreatedByUserId")
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("FinishedAtUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("ManifestRelativePath")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("ModeDescription")
                    .IsRequired()
                    .HasMaxLength(400)
                    .HasColumnType("TEXT");

                b.Property<string>("OutputDirectory")
                    .IsRequired()
                    .HasMaxLength(800)
                    .HasColumnType("TEXT");

                b.Property<string>("ScanErrorsJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("ScannedCount")
                    .HasColumnType("INTEGER");

                b.Property<string>("SettingsJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("SkippedCount")
                    .HasColumnType("INTEGER");

                b.Property<string>("SourceDirectory")
                    .IsRequired()
                    .HasMaxLength(800)
                    .HasColumnType("TEXT");

                b.Property<DateTime>("StartedAtUtc")
                    .HasColumnType("TEXT");

                b.Property<int>("State")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.ToTable("FolioBatches");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.FolioItem", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<DateTime>("AddedAtUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("ApprovedJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<Guid>("BatchId")
                    .HasColumnType("TEXT");

                b.Property<string>("DestinationClonesJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("ErrorText")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<Guid?>("EvidenceItemId")
                    .HasColumnType("TEXT");

                b.Property<string>("ExpiryJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<long>("FileBytes")
                    .HasColumnType("INTEGER");

                b.Property<Guid?>("FolioBatchId")
                    .HasColumnType("TEXT");

                b.Property<string>("MimeType")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("PageCount")
                    .HasColumnType("INTEGER");

                b.Property<string>("ParserUsed")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("ProposalsJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("PublishedAtUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("SensitiveReasonsJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("SourceRelativePath")
                    .IsRequired()
                    .HasMaxLength(600)
                    .HasColumnType("TEXT");

                b.Property<string>("SourceSha256")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("State")
                    .HasColumnType("INTEGER");

                b.Property<string>("TextCacheRelative")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("BatchId");

                b.HasIndex("EvidenceItemId");

                b.HasIndex("FolioBatchId");

                b.HasIndex("SourceSha256");

                b.ToTable("FolioItems");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.Incident", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<string>("CorrectiveAction")
                    .IsRequired()
                    .HasMaxLength(4000)
                    .HasColumnType("TEXT");

                b.Property<DateTime>("Date")
                    .HasColumnType("TEXT");

                b.Property<string>("Description")
                    .IsRequired()
                    .HasMaxLength(4000)
                    .HasColumnType("TEXT");

                b.Property<string>("ImmediateAction")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("ReportedBy")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<Guid?>("RequirementId")
                    .HasColumnType("TEXT");

                b.Property<string>("Severity")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("State")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<DateTime>("UpdatedAtUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("Incidents");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.InterpretationIssue", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<string>("ConservativePlanning")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Key")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("LastReviewedAtUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("PackVersion")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("ResolutionNote")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("RetrievedDate")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<Guid?>("ReviewedByUserId")
                    .HasColumnType("TEXT");

                b.Property<string>("SourcesJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Title")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("Key")
                    .IsUnique();

                b.ToTable("InterpretationIssues");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.Pharmacy", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<DateOnly?>("AccreditationExpiryDate")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedAtUtc")
                    .HasColumnType("TEXT");

                b.Property<DateOnly?>("CycleStartDate")
                    .HasColumnType("TEXT");

                b.Property<bool>("IsDemo")
                    .HasColumnType("INTEGER");

                b.Property<string>("Jurisdiction")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<DateOnly?>("OnsiteAssessmentDate")
                    .HasColumnType("TEXT");

                b.Property<long>("ServiceScopeFlags")
                    .HasColumnType("INTEGER");

                b.Property<string>("TimeZoneId")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("Pharmacies");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.PolicyAcknowledgement", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<DateOnly>("AcknowledgedOn")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("EvidenceItemId")
                    .HasColumnType("TEXT");

                b.Property<string>("PolicyName")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("PolicyVersion")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<Guid>("RecordedByUserId")
                    .HasColumnType("TEXT");

                b.Property<Guid>("StaffMemberId")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("StaffMemberId", "PolicyName", "PolicyVersion")
                    .IsUnique();

                b.ToTable("PolicyAcknowledgements");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.PotencyRecord", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<string>("DosageForm")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Drug")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<Guid?>("EvidenceItemId")
                    .HasColumnType("TEXT");

                b.Property<string>("Outcome")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Role")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<Guid>("StaffMemberId")
                    .HasColumnType("TEXT");

                b.Property<DateOnly>("TestedOn")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("PotencyRecords");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.PrintJob", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<Guid>("ActorUserId")
                    .HasColumnType("TEXT");

                b.Property<int>("Copies")
                    .HasColumnType("INTEGER");

                b.Property<DateTime>("CreatedAtUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("DocumentKind")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<bool>("Duplex")
                    .HasColumnType("INTEGER");

                b.Property<string>("PdfRelativePath")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("PrinterName")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("ResultDetail")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("SpoolJobId")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("State")
                    .HasColumnType("INTEGER");

                b.Property<Guid?>("SubjectId")
                    .HasColumnType("TEXT");

                b.Property<string>("Title")
                    .IsRequired()
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("PrintJobs");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.PrintPreset", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<int>("Copies")
                    .HasColumnType("INTEGER");

                b.Property<bool>("Duplex")
                    .HasColumnType("INTEGER");

                b.Property<bool>("IsDefault")
                    .HasColumnType("INTEGER");

                b.Property<bool>("Landscape")
                    .HasColumnType("INTEGER");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(120)
                    .HasColumnType("TEXT");

                b.Property<string>("PrinterName")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<Guid>("UserId")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("PrintPresets");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.ProductRecall", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<string>("Action")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Batch")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<Guid?>("EvidenceItemId")
                    .HasColumnType("TEXT");

                b.Property<string>("Product")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<DateOnly>("ReceivedDate")
                    .HasColumnType("TEXT");

                b.Property<string>("State")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<DateTime>("UpdatedAtUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("ProductRecalls");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.RecurringTaskDef", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<bool>("Active")
                    .HasColumnType("INTEGER");

                b.Property<DateOnly>("AnchorDate")
                    .HasColumnType("TEXT");

                b.Property<Guid>("AssignedToUserId")
                    .HasColumnType("TEXT");

                b.Property<int>("Cadence")
                    .HasColumnType("INTEGER");

                b.Property<DateTime>("CreatedAtUtc")
                    .HasColumnType("TEXT");

                b.Property<Guid>("CreatedByUserId")
                    .HasColumnType("TEXT");

                b.Property<int>("CustomDays")
                    .HasColumnType("INTEGER");

                b.Property<string>("Details")
                    .IsRequired()
                    .HasMaxLength(2000)
                    .HasColumnType("TEXT");

                b.Property<Guid?>("EquipmentId")
                    .HasColumnType("TEXT");

                b.Property<int>("Priority")
                    .HasColumnType("INTEGER");

                b.Property<Guid?>("RequirementId")
                    .HasColumnType("TEXT");

                b.Property<string>("Title")
                    .IsRequired()
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("RecurringTaskDefs");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.Requirement", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<bool>("AnchorApproximate")
                    .HasColumnType("INTEGER");

                b.Property<string>("AnchorFile")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("AnchorLines")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int?>("AnchorPage")
                    .HasColumnType("INTEGER");

                b.Property<bool>("AnchorVerified")
                    .HasColumnType("INTEGER");

                b.Property<int>("ApplicabilityHint")
                    .HasColumnType("INTEGER");

                b.Property<int>("Domain")
                    .HasColumnType("INTEGER");

                b.Property<string>("ExtraJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("InterpretationFlagsJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<bool>("LettersVerified")
                    .HasColumnType("INTEGER");

                b.Property<string>("PlainSummary")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Priority")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Ref")
                    .IsRequired()
                    .HasMaxLength(80)
                    .HasColumnType("TEXT");

                b.Property<int>("RefKind")
                    .HasColumnType("INTEGER");

                b.Property<string>("SourceDocFile")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<Guid>("SourceDocumentId")
                    .HasColumnType("TEXT");

                b.Property<string>("SourceVersion")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Title")
                    .IsRequired()
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                b.Property<string>("WordingExcerpt")
                    .IsRequired()
                    .HasMaxLength(600)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("Domain");

                b.HasIndex("RefKind", "Ref")
                    .IsUnique();

                b.ToTable("Requirements");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.RequirementEvidenceExample", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<bool>("Mandatory")
                    .HasColumnType("INTEGER");

                b.Property<Guid>("RequirementId")
                    .HasColumnType("TEXT");

                b.Property<string>("Text")
                    .IsRequired()
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("RequirementId");

                b.ToTable("RequirementEvidenceExamples");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.RequirementState", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<int>("Applicability")
                    .HasColumnType("INTEGER");

                b.Property<DateTime?>("ApplicabilityDecidedAt")
                    .HasColumnType("TEXT");

                b.Property<string>("ApplicabilityReason")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<Guid?>("ApplicabilityReviewerUserId")
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("ExternalOutcomeAt")
                    .HasColumnType("TEXT");

                b.Property<string>("ExternalOutcomeRef")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("NextAction")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Notes")
                    .IsRequired()
                    .HasMaxLength(4000)
                    .HasColumnType("TEXT");

                b.Property<bool>("OwnerUnassigned")
                    .HasColumnType("INTEGER");

                b.Property<Guid>("OwnerUserId")
                    .HasColumnType("TEXT");

                b.Property<Guid>("PharmacyId")
                    .HasColumnType("TEXT");

                b.Property<int>("Readiness")
                    .HasColumnType("INTEGER");

                b.Property<Guid>("RequirementId")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("UpdatedAtUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("PharmacyId", "RequirementId")
                    .IsUnique();

                b.ToTable("RequirementStates");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.SourceDocument", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<string>("DisplayName")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<long>("FileBytes")
                    .HasColumnType("INTEGER");

                b.Property<string>("FileName")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<DateTime>("ImportedAtUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("OriginPath")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("PackVersion")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("ProvenanceNote")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("RetrievedDate")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Role")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Sha256Hex")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("SourceVersion")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("StoredRelativePath")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("Sha256Hex");

                b.ToTable("SourceDocuments");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.StaffMember", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<bool>("Active")
                    .HasColumnType("INTEGER");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("Notes")
                    .IsRequired()
                    .HasMaxLength(2000)
                    .HasColumnType("TEXT");

                b.Property<string>("Role")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<DateOnly?>("S2S3FirstSupplyDate")
                    .HasColumnType("TEXT");

                b.Property<DateOnly?>("S2S3InitialCompleted")
                    .HasColumnType("TEXT");

                b.Property<DateOnly?>("S2S3RefresherCompleted")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("StaffMembers");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.TaskItem", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<Guid>("AssignedToUserId")
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("CompletedAtUtc")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("CompletedByUserId")
                    .HasColumnType("TEXT");

                b.Property<string>("CompletionNote")
                    .IsRequired()
                    .HasMaxLength(2000)
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedAtUtc")
                    .HasColumnType("TEXT");

                b.Property<Guid>("CreatedByUserId")
                    .HasColumnType("TEXT");

                b.Property<string>("Details")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<DateOnly?>("DueDate")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("EvidenceItemId")
                    .HasColumnType("TEXT");

                b.Property<DateOnly?>("OccurrenceDate")
                    .HasColumnType("TEXT");

                b.Property<int>("Priority")
                    .HasColumnType("INTEGER");

                b.Property<Guid?>("RecurrenceDefId")
                    .HasColumnType("TEXT");

                b.Property<Guid?>("RequirementId")
                    .HasColumnType("TEXT");

                b.Property<int>("State")
                    .HasColumnType("INTEGER");

                b.Property<string>("Title")
                    .IsRequired()
                    .HasMaxLength(300)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("RecurrenceDefId", "OccurrenceDate")
                    .IsUnique();

                b.HasIndex("State", "DueDate");

                b.ToTable("Tasks");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.FolioItem", b =>
            {
                b.HasOne("DalviZa.Domain.Entities.EvidenceItem", "EvidenceItem")
                    .WithMany()
                    .HasForeignKey("EvidenceItemId");

                b.HasOne("DalviZa.Domain.Entities.FolioBatch", null)
                    .WithMany("Items")
                    .HasForeignKey("FolioBatchId");

                b.Navigation("EvidenceItem");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.RequirementEvidenceExample", b =>
            {
                b.HasOne("DalviZa.Domain.Entities.Requirement", null)
                    .WithMany("EvidenceExamples")
                    .HasForeignKey("RequirementId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.FolioBatch", b =>
            {
                b.Navigation("Items");
            });

        modelBuilder.Entity("DalviZa.Domain.Entities.Requirement", b =>
            {
                b.Navigation("EvidenceExamples");
            });
#pragma warning restore 612, 618
    }
}
