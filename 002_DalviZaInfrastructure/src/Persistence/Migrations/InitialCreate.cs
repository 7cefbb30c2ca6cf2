/*
 * Creates the application's initial SQLite schema and removes it again. Up creates the tables in
 * two groups: first every table without a foreign key, then FolioItems and
 * RequirementEvidenceExamples, whose foreign keys need their principal tables to exist already.
 * After the tables it adds the indexes, several of them unique, which enforce
 * one-row-per-combination rules in the database itself. Down drops every table Up creates,
 * removing each dependent table before the table it references. Only those two tables declare
 * foreign keys; every other id column is a plain value that the database does not check against
 * any table.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DalviZa.Infrastructure.Persistence.Migrations;

public partial class InitialCreate : Migration
{
    /// <summary>
    /// Builds the whole schema in one pass. The order of statements matters only for the two tables
    /// with foreign keys and for the indexes, which are created after the tables they cover. Column
    /// types follow SQLite's storage classes: Guid, DateOnly, DateTime and string values are stored
    /// as TEXT, and bool, int and long values as INTEGER. Because these columns are declared as
    /// TEXT, SQLite stores strings of any length, so every maxLength below is recorded as metadata
    /// and is not checked by the database.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Stores scheduled assessment events. Kind and State are kept as TEXT rather than
        // integers, so reading existing rows depends on the stored text matching what the model
        // expects. OutcomeRef and Note are non-nullable, so an insert must supply a string for
        // each even before an outcome exists.
        migrationBuilder.CreateTable(
            name: "AssessmentEvents",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Kind = table.Column<string>(type: "TEXT", nullable: false),
                ScheduledDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                State = table.Column<string>(type: "TEXT", nullable: false),
                OutcomeRef = table.Column<string>(type: "TEXT", nullable: false),
                Note = table.Column<string>(type: "TEXT", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "TEXT", nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                // Guid primary keys in this schema have no database default, so every insert must
                // carry its own Id value.
                table.PrimaryKey("PK_AssessmentEvents", x => x.Id);
            });

        // AuditEvents is the only table with a database-generated key, and every column except
        // ActorUserId is required. ActorName is required while ActorUserId may be null, so a row
        // still names its actor when no user id is recorded. Each row holds its own Digest and a
        // PreviousDigest, and nothing in the schema ties the PreviousDigest value to another row.
        migrationBuilder.CreateTable(
            name: "AuditEvents",
            columns: table => new
            {
                Id = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                AtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                ActorUserId = table.Column<Guid>(type: "TEXT", nullable: true),
                ActorName = table.Column<string>(type: "TEXT", nullable: false),
                Action = table.Column<string>(type: "TEXT", nullable: false),
                EntityType = table.Column<string>(type: "TEXT", nullable: false),
                EntityId = table.Column<string>(type: "TEXT", nullable: false),
                Details = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                PreviousDigest = table.Column<string>(type: "TEXT", maxLength: 70, nullable: false),
                Digest = table.Column<string>(type: "TEXT", maxLength: 70, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_AuditEvents", x => x.Id);
            });

        // Stores compound suppliers. Active is a bool stored as INTEGER. LastReviewed and
        // EvidenceItemId are both optional, so a supplier can exist with no review date and no
        // linked evidence. EvidenceItemId has no foreign key, so the database accepts an id that
        // matches no EvidenceItems row.
        migrationBuilder.CreateTable(
            name: "CompoundSuppliers",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", nullable: false),
                Supplies = table.Column<string>(type: "TEXT", nullable: false),
                RegistrationNote = table.Column<string>(type: "TEXT", nullable: false),
                Active = table.Column<bool>(type: "INTEGER", nullable: false),
                LastReviewed = table.Column<DateOnly>(type: "TEXT", nullable: true),
                EvidenceItemId = table.Column<Guid>(type: "TEXT", nullable: true),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_CompoundSuppliers", x => x.Id);
            });

        // Stores equipment records. CalibrationDue and CalibrationTaskDefId are nullable, so
        // equipment can be stored with no calibration date or schedule. CalibrationTaskDefId is
        // not constrained against RecurringTaskDefs, and the EquipmentId column there is not
        // constrained against this table either, so nothing in the database keeps the two
        // references consistent.
        migrationBuilder.CreateTable(
            name: "Equipment",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Model = table.Column<string>(type: "TEXT", nullable: false),
                Serial = table.Column<string>(type: "TEXT", nullable: false),
                Location = table.Column<string>(type: "TEXT", nullable: false),
                State = table.Column<string>(type: "TEXT", nullable: false),
                CalibrationDue = table.Column<DateOnly>(type: "TEXT", nullable: true),
                CalibrationTaskDefId = table.Column<Guid>(type: "TEXT", nullable: true),
                Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                // Equipment is the only table here whose name is singular; Down refers to it by
                // this exact name.
                table.PrimaryKey("PK_Equipment", x => x.Id);
            });

        // Stores evidence files together with their review lifecycle. Kind and ReviewState are
        // INTEGER, so the meaning of each stored number depends on the values the model maps to
        // it. The reviewer fields, the effective period and SupersededById are nullable and stay
        // empty until they apply. FileBytes is a 64-bit integer, so it can hold sizes beyond the
        // 32-bit range. SupersededById refers to another id by value only; it has no
        // self-referencing key.
        migrationBuilder.CreateTable(
            name: "EvidenceItems",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Title = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                Kind = table.Column<int>(type: "INTEGER", nullable: false),
                FileName = table.Column<string>(type: "TEXT", nullable: false),
                MimeType = table.Column<string>(type: "TEXT", nullable: false),
                StoredRelativePath = table.Column<string>(type: "TEXT", nullable: false),
                FileBytes = table.Column<long>(type: "INTEGER", nullable: false),
                Sha256 = table.Column<string>(type: "TEXT", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "TEXT", nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                ReviewState = table.Column<int>(type: "INTEGER", nullable: false),
                ReviewerUserId = table.Column<Guid>(type: "TEXT", nullable: true),
                ReviewedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                ReviewNote = table.Column<string>(type: "TEXT", nullable: false),
                EffectiveFrom = table.Column<DateOnly>(type: "TEXT", nullable: true),
                EffectiveTo = table.Column<DateOnly>(type: "TEXT", nullable: true),
                ExpiresHintText = table.Column<string>(type: "TEXT", nullable: false),
                SupersededById = table.Column<Guid>(type: "TEXT", nullable: true),
                SupersededReason = table.Column<string>(type: "TEXT", nullable: false),
                ContainsPatientData = table.Column<bool>(type: "INTEGER", nullable: false),
                PatientDataAttestation = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false)
            },
            constraints: table =>
            {
                // EvidenceItems must exist before FolioItems is created, because FolioItems
                // declares a foreign key to this key.
                table.PrimaryKey("PK_EvidenceItems", x => x.Id);
            });

        // Links an evidence item to a requirement, with an optional period and a review state.
        // This State is INTEGER while several other tables store State as TEXT, so code that
        // handles one table's states cannot assume the other's format. Neither id column is a
        // foreign key. The unique index created later allows only one link per evidence item and
        // requirement pair.
        migrationBuilder.CreateTable(
            name: "EvidenceLinks",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                EvidenceItemId = table.Column<Guid>(type: "TEXT", nullable: false),
                RequirementId = table.Column<Guid>(type: "TEXT", nullable: false),
                Scope = table.Column<string>(type: "TEXT", nullable: false),
                PeriodFrom = table.Column<DateOnly>(type: "TEXT", nullable: true),
                PeriodTo = table.Column<DateOnly>(type: "TEXT", nullable: true),
                State = table.Column<int>(type: "INTEGER", nullable: false),
                Rationale = table.Column<string>(type: "TEXT", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "TEXT", nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                ReviewedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                ReviewedByUserId = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_EvidenceLinks", x => x.Id);
            });

        // Records findings raised at an event. EventId refers to AssessmentEvents by value only.
        // RequirementRef is a TEXT reference, not the Guid used elsewhere, so findings identify a
        // requirement by its text rather than by the Requirements key. OwnerUserId is required, so
        // every finding must name an owner.
        migrationBuilder.CreateTable(
            name: "Findings",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                EventId = table.Column<Guid>(type: "TEXT", nullable: false),
                RequirementRef = table.Column<string>(type: "TEXT", nullable: false),
                Description = table.Column<string>(type: "TEXT", nullable: false),
                Severity = table.Column<string>(type: "TEXT", nullable: false),
                OwnerUserId = table.Column<Guid>(type: "TEXT", nullable: false),
                State = table.Column<string>(type: "TEXT", nullable: false),
                CorrectiveAction = table.Column<string>(type: "TEXT", nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Findings", x => x.Id);
            });

        // Describes a batch run. ScannedCount and SkippedCount are 32-bit integers. ScanErrorsJson
        // and SettingsJson hold serialized text that the database does not parse. FinishedAtUtc is
        // nullable, so a batch that has started but not finished has a null finish time. The two
        // directory columns carry the widest declared lengths in the schema, though as TEXT they
        // are not enforced.
        migrationBuilder.CreateTable(
            name: "FolioBatches",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                State = table.Column<int>(type: "INTEGER", nullable: false),
                SourceDirectory = table.Column<string>(type: "TEXT", maxLength: 800, nullable: false),
                OutputDirectory = table.Column<string>(type: "TEXT", maxLength: 800, nullable: false),
                ScannedCount = table.Column<int>(type: "INTEGER", nullable: false),
                SkippedCount = table.Column<int>(type: "INTEGER", nullable: false),
                ScanErrorsJson = table.Column<string>(type: "TEXT", nullable: false),
                StartedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                FinishedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                ModeDescription = table.Column<string>(type: "TEXT", maxLength: 400, nullable: false),
                SettingsJson = table.Column<string>(type: "TEXT", nullable: false),
                ManifestRelativePath = table.Column<string>(type: "TEXT", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                // FolioBatches must be created before FolioItems, whose FolioBatchId foreign key
                // points at this key.
                table.PrimaryKey("PK_FolioBatches", x => x.Id);
            });

        // Stores incidents. Date is a DateTime here, while most other date-only fields in the
        // schema use DateOnly, so it can carry a time of day. RequirementId is optional and not
        // constrained. ReportedBy is free text, not a user id.
        migrationBuilder.CreateTable(
            name: "Incidents",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Date = table.Column<DateTime>(type: "TEXT", nullable: false),
                Severity = table.Column<string>(type: "TEXT", nullable: false),
                Description = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                ImmediateAction = table.Column<string>(type: "TEXT", nullable: false),
                CorrectiveAction = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                RequirementId = table.Column<Guid>(type: "TEXT", nullable: true),
                ReportedBy = table.Column<string>(type: "TEXT", nullable: false),
                State = table.Column<string>(type: "TEXT", nullable: false),
                UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Incidents", x => x.Id);
            });

        // Stores interpretation issues keyed by Key, which the unique index created later makes
        // one row per value. RetrievedDate is stored as a plain string, not a DateOnly, so the
        // database does no date handling on it. SourcesJson is serialized text.
        migrationBuilder.CreateTable(
            name: "InterpretationIssues",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Key = table.Column<string>(type: "TEXT", nullable: false),
                Title = table.Column<string>(type: "TEXT", nullable: false),
                ConservativePlanning = table.Column<string>(type: "TEXT", nullable: false),
                Status = table.Column<string>(type: "TEXT", nullable: false),
                SourcesJson = table.Column<string>(type: "TEXT", nullable: false),
                LastReviewedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                ReviewedByUserId = table.Column<Guid>(type: "TEXT", nullable: true),
                RetrievedDate = table.Column<string>(type: "TEXT", nullable: false),
                PackVersion = table.Column<string>(type: "TEXT", nullable: false),
                ResolutionNote = table.Column<string>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_InterpretationIssues", x => x.Id);
            });

        // Stores pharmacy settings. ServiceScopeFlags is a 64-bit integer column. The three
        // milestone dates are nullable, so a pharmacy can be saved before any of them is known.
        // RequirementStates refers to this table by PharmacyId, but with no foreign key.
        migrationBuilder.CreateTable(
            name: "Pharmacies",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Jurisdiction = table.Column<string>(type: "TEXT", nullable: false),
                TimeZoneId = table.Column<string>(type: "TEXT", nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                ServiceScopeFlags = table.Column<long>(type: "INTEGER", nullable: false),
                CycleStartDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                AccreditationExpiryDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                OnsiteAssessmentDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                IsDemo = table.Column<bool>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Pharmacies", x => x.Id);
            });

        // Records staff acknowledgements of policies. The unique index created later covers staff
        // member, policy name and version. A staff member can therefore acknowledge a new version
        // of the same policy, but inserting a second row for a version they already acknowledged
        // fails.
        migrationBuilder.CreateTable(
            name: "PolicyAcknowledgements",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                StaffMemberId = table.Column<Guid>(type: "TEXT", nullable: false),
                PolicyName = table.Column<string>(type: "TEXT", nullable: false),
                PolicyVersion = table.Column<string>(type: "TEXT", nullable: false),
                AcknowledgedOn = table.Column<DateOnly>(type: "TEXT", nullable: false),
                RecordedByUserId = table.Column<Guid>(type: "TEXT", nullable: false),
                EvidenceItemId = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PolicyAcknowledgements", x => x.Id);
            });

        // Records test outcomes per staff member, drug and dosage form. There is no unique index,
        // so repeated tests for the same combination are all kept as separate rows. EvidenceItemId
        // is optional and not constrained.
        migrationBuilder.CreateTable(
            name: "PotencyRecords",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                StaffMemberId = table.Column<Guid>(type: "TEXT", nullable: false),
                Role = table.Column<string>(type: "TEXT", nullable: false),
                Drug = table.Column<string>(type: "TEXT", nullable: false),
                DosageForm = table.Column<string>(type: "TEXT", nullable: false),
                TestedOn = table.Column<DateOnly>(type: "TEXT", nullable: false),
                Outcome = table.Column<string>(type: "TEXT", nullable: false),
                EvidenceItemId = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PotencyRecords", x => x.Id);
            });

        // Stores print jobs. SubjectId is nullable, so a job may relate to no particular record.
        // State is INTEGER, and Copies is a 32-bit integer with no range check in the schema.
        // SpoolJobId is TEXT and is required, so a value must be written even when no spooler id
        // exists yet.
        migrationBuilder.CreateTable(
            name: "PrintJobs",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                DocumentKind = table.Column<string>(type: "TEXT", nullable: false),
                SubjectId = table.Column<Guid>(type: "TEXT", nullable: true),
                Title = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                PdfRelativePath = table.Column<string>(type: "TEXT", nullable: false),
                PrinterName = table.Column<string>(type: "TEXT", nullable: false),
                Copies = table.Column<int>(type: "INTEGER", nullable: false),
                Duplex = table.Column<bool>(type: "INTEGER", nullable: false),
                State = table.Column<int>(type: "INTEGER", nullable: false),
                ResultDetail = table.Column<string>(type: "TEXT", nullable: false),
                ActorUserId = table.Column<Guid>(type: "TEXT", nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                SpoolJobId = table.Column<string>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PrintJobs", x => x.Id);
            });

        // Stores per-user print presets. Nothing here limits each user to one row with IsDefault
        // set, so if one default per user is wanted, the code writing this table has to keep that
        // rule.
        migrationBuilder.CreateTable(
            name: "PrintPresets",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                PrinterName = table.Column<string>(type: "TEXT", nullable: false),
                Copies = table.Column<int>(type: "INTEGER", nullable: false),
                Duplex = table.Column<bool>(type: "INTEGER", nullable: false),
                Landscape = table.Column<bool>(type: "INTEGER", nullable: false),
                IsDefault = table.Column<bool>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PrintPresets", x => x.Id);
            });

        // Stores product recall entries with a received date and state text. UpdatedAtUtc is
        // required, so an insert must supply it as well as later updates. EvidenceItemId is
        // optional and not constrained.
        migrationBuilder.CreateTable(
            name: "ProductRecalls",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Product = table.Column<string>(type: "TEXT", nullable: false),
                Batch = table.Column<string>(type: "TEXT", nullable: false),
                ReceivedDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                Action = table.Column<string>(type: "TEXT", nullable: false),
                State = table.Column<string>(type: "TEXT", nullable: false),
                EvidenceItemId = table.Column<Guid>(type: "TEXT", nullable: true),
                UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ProductRecalls", x => x.Id);
            });

        // Defines recurring tasks. Cadence is INTEGER and CustomDays is a separate required
        // integer stored next to it, so every row carries a CustomDays value even when its cadence
        // does not use it. AnchorDate is required, so each definition has a fixed starting point.
        // Generated Tasks rows point back to this table through RecurrenceDefId.
        migrationBuilder.CreateTable(
            name: "RecurringTaskDefs",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Title = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                Details = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                RequirementId = table.Column<Guid>(type: "TEXT", nullable: true),
                EquipmentId = table.Column<Guid>(type: "TEXT", nullable: true),
                Cadence = table.Column<int>(type: "INTEGER", nullable: false),
                CustomDays = table.Column<int>(type: "INTEGER", nullable: false),
                AnchorDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                AssignedToUserId = table.Column<Guid>(type: "TEXT", nullable: false),
                Priority = table.Column<int>(type: "INTEGER", nullable: false),
                Active = table.Column<bool>(type: "INTEGER", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "TEXT", nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RecurringTaskDefs", x => x.Id);
            });

        // Stores requirements. The unique index on RefKind and Ref lets the same Ref text appear
        // under different RefKind values but only once within one kind. AnchorPage is the only
        // nullable column. The several *Json columns are serialized text. SourceDocumentId refers
        // to SourceDocuments by value only.
        migrationBuilder.CreateTable(
            name: "Requirements",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Ref = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                RefKind = table.Column<int>(type: "INTEGER", nullable: false),
                Title = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                PlainSummary = table.Column<string>(type: "TEXT", nullable: false),
                SourceDocumentId = table.Column<Guid>(type: "TEXT", nullable: false),
                SourceDocFile = table.Column<string>(type: "TEXT", nullable: false),
                SourceVersion = table.Column<string>(type: "TEXT", nullable: false),
                AnchorPage = table.Column<int>(type: "INTEGER", nullable: true),
                AnchorVerified = table.Column<bool>(type: "INTEGER", nullable: false),
                AnchorFile = table.Column<string>(type: "TEXT", nullable: false),
                AnchorLines = table.Column<string>(type: "TEXT", nullable: false),
                AnchorApproximate = table.Column<bool>(type: "INTEGER", nullable: false),
                Domain = table.Column<int>(type: "INTEGER", nullable: false),
                WordingExcerpt = table.Column<string>(type: "TEXT", maxLength: 600, nullable: false),
                InterpretationFlagsJson = table.Column<string>(type: "TEXT", nullable: false),
                ApplicabilityHint = table.Column<int>(type: "INTEGER", nullable: false),
                LettersVerified = table.Column<bool>(type: "INTEGER", nullable: false),
                Priority = table.Column<string>(type: "TEXT", nullable: false),
                ExtraJson = table.Column<string>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                // Requirements must exist before RequirementEvidenceExamples is created, because
                // that table's cascading foreign key points here. This is also why Down drops
                // Requirements last.
                table.PrimaryKey("PK_Requirements", x => x.Id);
            });

        // Stores the per-pharmacy state of each requirement. The unique index on PharmacyId and
        // RequirementId allows one state row per pair, so saving a second row for the same pair
        // fails. OwnerUserId is required and is paired with an OwnerUnassigned flag, so the flag,
        // not a null owner id, records that no owner is set.
        migrationBuilder.CreateTable(
            name: "RequirementStates",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                RequirementId = table.Column<Guid>(type: "TEXT", nullable: false),
                PharmacyId = table.Column<Guid>(type: "TEXT", nullable: false),
                Applicability = table.Column<int>(type: "INTEGER", nullable: false),
                ApplicabilityReason = table.Column<string>(type: "TEXT", nullable: false),
                ApplicabilityReviewerUserId = table.Column<Guid>(type: "TEXT", nullable: true),
                ApplicabilityDecidedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                Readiness = table.Column<int>(type: "INTEGER", nullable: false),
                OwnerUserId = table.Column<Guid>(type: "TEXT", nullable: false),
                OwnerUnassigned = table.Column<bool>(type: "INTEGER", nullable: false),
                NextAction = table.Column<string>(type: "TEXT", nullable: false),
                Notes = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                ExternalOutcomeAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                ExternalOutcomeRef = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RequirementStates", x => x.Id);
            });

        // Stores imported source documents with their size and content hash. As in Interpretation
        // Issues, RetrievedDate and PackVersion are strings. The index on Sha256Hex is not unique,
        // so two rows with the same content hash are allowed.
        migrationBuilder.CreateTable(
            name: "SourceDocuments",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                FileName = table.Column<string>(type: "TEXT", nullable: false),
                Role = table.Column<string>(type: "TEXT", nullable: false),
                SourceVersion = table.Column<string>(type: "TEXT", nullable: false),
                OriginPath = table.Column<string>(type: "TEXT", nullable: false),
                StoredRelativePath = table.Column<string>(type: "TEXT", nullable: false),
                FileBytes = table.Column<long>(type: "INTEGER", nullable: false),
                Sha256Hex = table.Column<string>(type: "TEXT", nullable: false),
                ProvenanceNote = table.Column<string>(type: "TEXT", nullable: false),
                RetrievedDate = table.Column<string>(type: "TEXT", nullable: false),
                PackVersion = table.Column<string>(type: "TEXT", nullable: false),
                ImportedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_SourceDocuments", x => x.Id);
            });

        // Stores staff members. The three S2S3 date columns are nullable, so each one stays empty
        // until its event occurs. Staff ids are referenced from PolicyAcknowledgements and
        // PotencyRecords without foreign keys.
        migrationBuilder.CreateTable(
            name: "StaffMembers",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Role = table.Column<string>(type: "TEXT", nullable: false),
                Active = table.Column<bool>(type: "INTEGER", nullable: false),
                Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                S2S3FirstSupplyDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                S2S3InitialCompleted = table.Column<DateOnly>(type: "TEXT", nullable: true),
                S2S3RefresherCompleted = table.Column<DateOnly>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_StaffMembers", x => x.Id);
            });

        // Stores tasks, both one-off tasks and tasks generated from RecurringTaskDefs through
        // RecurrenceDefId and OccurrenceDate. The completion fields are nullable until a task is
        // completed, while CompletionNote is required, so a row must carry a string in it from the
        // start. Priority and State are INTEGER.
        migrationBuilder.CreateTable(
            name: "Tasks",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Title = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                RequirementId = table.Column<Guid>(type: "TEXT", nullable: true),
                EvidenceItemId = table.Column<Guid>(type: "TEXT", nullable: true),
                AssignedToUserId = table.Column<Guid>(type: "TEXT", nullable: false),
                Priority = table.Column<int>(type: "INTEGER", nullable: false),
                DueDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                State = table.Column<int>(type: "INTEGER", nullable: false),
                Details = table.Column<string>(type: "TEXT", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "TEXT", nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                CompletedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CompletedByUserId = table.Column<Guid>(type: "TEXT", nullable: true),
                CompletionNote = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                RecurrenceDefId = table.Column<Guid>(type: "TEXT", nullable: true),
                OccurrenceDate = table.Column<DateOnly>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Tasks", x => x.Id);
            });

        // Stores user accounts with a passphrase salt, hash and iteration count. Because the
        // iteration count is kept in each user's row, different users' hashes can have been
        // produced with different counts, and verification has to read the count from the row.
        // Role is INTEGER.
        migrationBuilder.CreateTable(
            name: "Users",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                UserName = table.Column<string>(type: "TEXT", nullable: false),
                DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                Role = table.Column<int>(type: "INTEGER", nullable: false),
                PassphraseSalt = table.Column<string>(type: "TEXT", nullable: false),
                PassphraseHash = table.Column<string>(type: "TEXT", nullable: false),
                PassphraseIterations = table.Column<int>(type: "INTEGER", nullable: false),
                IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Users", x => x.Id);
            });

        // Created after EvidenceItems and FolioBatches because both of its foreign keys need those
        // principal tables. The *Json columns hold serialized text that the database does not
        // interpret. BatchId is required and indexed but has no constraint, while FolioBatchId is
        // a nullable foreign key to the same principal, so the two columns are checked
        // differently.
        migrationBuilder.CreateTable(
            name: "FolioItems",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                BatchId = table.Column<Guid>(type: "TEXT", nullable: false),
                SourceRelativePath = table.Column<string>(type: "TEXT", maxLength: 600, nullable: false),
                SourceSha256 = table.Column<string>(type: "TEXT", nullable: false),
                MimeType = table.Column<string>(type: "TEXT", nullable: false),
                FileBytes = table.Column<long>(type: "INTEGER", nullable: false),
                PageCount = table.Column<int>(type: "INTEGER", nullable: false),
                State = table.Column<int>(type: "INTEGER", nullable: false),
                ParserUsed = table.Column<string>(type: "TEXT", nullable: false),
                TextCacheRelative = table.Column<string>(type: "TEXT", nullable: false),
                ProposalsJson = table.Column<string>(type: "TEXT", nullable: false),
                ApprovedJson = table.Column<string>(type: "TEXT", nullable: false),
                EvidenceItemId = table.Column<Guid>(type: "TEXT", nullable: true),
                DestinationClonesJson = table.Column<string>(type: "TEXT", nullable: false),
                ErrorText = table.Column<string>(type: "TEXT", nullable: false),
                SensitiveReasonsJson = table.Column<string>(type: "TEXT", nullable: false),
                ExpiryJson = table.Column<string>(type: "TEXT", nullable: false),
                AddedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                PublishedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                FolioBatchId = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_FolioItems", x => x.Id);
                // With no onDelete argument, EF Core uses NoAction. When foreign keys are
                // enforced, deleting an EvidenceItems row that a FolioItems row still references
                // is rejected. A null EvidenceItemId satisfies the key, so items without evidence
                // are allowed.
                table.ForeignKey(
                    name: "FK_FolioItems_EvidenceItems_EvidenceItemId",
                    column: x => x.EvidenceItemId,
                    principalTable: "EvidenceItems",
                    principalColumn: "Id");
                // Same behaviour for batches: FolioBatchId may be null, and a non-null value must
                // match an existing FolioBatches row when foreign keys are enforced. Removing a
                // batch first requires clearing or deleting the items that point to it.
                table.ForeignKey(
                    name: "FK_FolioItems_FolioBatches_FolioBatchId",
                    column: x => x.FolioBatchId,
                    principalTable: "FolioBatches",
                    principalColumn: "Id");
            });

        // Stores example evidence text for each requirement, with a Mandatory flag. This is the
        // only table whose rows the database removes on its own, through the cascading foreign key
        // below.
        migrationBuilder.CreateTable(
            name: "RequirementEvidenceExamples",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                RequirementId = table.Column<Guid>(type: "TEXT", nullable: false),
                Text = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                Mandatory = table.Column<bool>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RequirementEvidenceExamples", x => x.Id);
                // Cascade means deleting a Requirements row also deletes all of its example rows,
                // so they never outlive their requirement. The RequirementId index created later
                // lets SQLite find those rows without scanning the table.
                table.ForeignKey(
                    name: "FK_RequirementEvidenceExamples_Requirements_RequirementId",
                    column: x => x.RequirementId,
                    principalTable: "Requirements",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Not unique, so identical files can be stored as separate evidence items. The index only
        // speeds up lookups by content hash, for example checking whether a hash is already
        // present before a new item is added.
        migrationBuilder.CreateIndex(
            name: "IX_EvidenceItems_Sha256",
            table: "EvidenceItems",
            column: "Sha256");

        // Unique over the pair. The same evidence item can link to many requirements, and a
        // requirement to many items, but a second link between the same two fails. Because
        // EvidenceItemId leads, this index also serves lookups by evidence item alone.
        migrationBuilder.CreateIndex(
            name: "IX_EvidenceLinks_EvidenceItemId_RequirementId",
            table: "EvidenceLinks",
            columns: new[] { "EvidenceItemId", "RequirementId" },
            unique: true);

        // Needed in addition to the composite index above, because that index leads with
        // EvidenceItemId and cannot serve a search by RequirementId alone.
        migrationBuilder.CreateIndex(
            name: "IX_EvidenceLinks_RequirementId",
            table: "EvidenceLinks",
            column: "RequirementId");

        migrationBuilder.CreateIndex(
            name: "IX_FolioItems_BatchId",
            table: "FolioItems",
            column: "BatchId");

        migrationBuilder.CreateIndex(
            name: "IX_FolioItems_EvidenceItemId",
            table: "FolioItems",
            column: "EvidenceItemId");

        migrationBuilder.CreateIndex(
            name: "IX_FolioItems_FolioBatchId",
            table: "FolioItems",
            column: "FolioBatchId");

        // Not unique, so the same source content can appear in several items or batches. The index
        // only speeds up lookups by that hash.
        migrationBuilder.CreateIndex(
            name: "IX_FolioItems_SourceSha256",
            table: "FolioItems",
            column: "SourceSha256");

        // SQLite's default BINARY collation compares text by exact bytes, so keys that differ only
        // in letter case count as distinct for this unique index.
        migrationBuilder.CreateIndex(
            name: "IX_InterpretationIssues_Key",
            table: "InterpretationIssues",
            column: "Key",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_PolicyAcknowledgements_StaffMemberId_PolicyName_PolicyVersion",
            table: "PolicyAcknowledgements",
            columns: new[] { "StaffMemberId", "PolicyName", "PolicyVersion" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_RequirementEvidenceExamples_RequirementId",
            table: "RequirementEvidenceExamples",
            column: "RequirementId");

        migrationBuilder.CreateIndex(
            name: "IX_Requirements_Domain",
            table: "Requirements",
            column: "Domain");

        // Column order puts RefKind first, so this index also serves queries filtering by RefKind
        // alone, but not by Ref alone.
        migrationBuilder.CreateIndex(
            name: "IX_Requirements_RefKind_Ref",
            table: "Requirements",
            columns: new[] { "RefKind", "Ref" },
            unique: true);

        // PharmacyId leads, so loading every requirement state of one pharmacy can use this index.
        // A lookup by RequirementId alone cannot.
        migrationBuilder.CreateIndex(
            name: "IX_RequirementStates_PharmacyId_RequirementId",
            table: "RequirementStates",
            columns: new[] { "PharmacyId", "RequirementId" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_SourceDocuments_Sha256Hex",
            table: "SourceDocuments",
            column: "Sha256Hex");

        // SQLite treats NULLs as distinct in unique indexes, so any number of one-off tasks with a
        // null RecurrenceDefId are allowed. For a given definition, only one task per
        // OccurrenceDate can exist, so generating the same occurrence twice fails on the second
        // insert.
        migrationBuilder.CreateIndex(
            name: "IX_Tasks_RecurrenceDefId_OccurrenceDate",
            table: "Tasks",
            columns: new[] { "RecurrenceDefId", "OccurrenceDate" },
            unique: true);

        // Not unique. It serves filters on State alone or on State with a DueDate range, such as
        // open tasks due before a given day. It does not help queries on DueDate alone.
        migrationBuilder.CreateIndex(
            name: "IX_Tasks_State_DueDate",
            table: "Tasks",
            columns: new[] { "State", "DueDate" });

        // Unique under SQLite's default case-sensitive BINARY collation, so user names such as
        // "Admin" and "admin" can both be stored.
        migrationBuilder.CreateIndex(
            name: "IX_Users_UserName",
            table: "Users",
            column: "UserName",
            unique: true);
    }

    /// <summary>
    /// Drops every table that Up creates. Each table that declares a foreign key is dropped before
    /// its principal, so the drops succeed even while SQLite enforces foreign keys. All indexes go
    /// with their tables.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(name: "AssessmentEvents");

        migrationBuilder.DropTable(name: "CompoundSuppliers");

        migrationBuilder.DropTable(name: "Equipment");

        migrationBuilder.DropTable(name: "Findings");

        // FolioItems is dropped before FolioBatches and EvidenceItems, because its foreign keys
        // reference both.
        migrationBuilder.DropTable(name: "FolioItems");

        migrationBuilder.DropTable(name: "FolioBatches");

        migrationBuilder.DropTable(name: "Incidents");

        migrationBuilder.DropTable(name: "PolicyAcknowledgements");

        migrationBuilder.DropTable(name: "PotencyRecords");

        migrationBuilder.DropTable(name: "ProductRecalls");

        migrationBuilder.DropTable(name: "RecurringTaskDefs");

        migrationBuilder.DropTable(name: "StaffMembers");

        migrationBuilder.DropTable(name: "AuditEvents");

        migrationBuilder.DropTable(name: "EvidenceItems");

        migrationBuilder.DropTable(name: "EvidenceLinks");

        migrationBuilder.DropTable(name: "InterpretationIssues");

        migrationBuilder.DropTable(name: "Pharmacies");

        migrationBuilder.DropTable(name: "PrintJobs");

        migrationBuilder.DropTable(name: "PrintPresets");

        // RequirementEvidenceExamples is removed here so that the Requirements table, which it
        // references with a cascading key, can be dropped last.
        migrationBuilder.DropTable(name: "RequirementEvidenceExamples");

        migrationBuilder.DropTable(name: "RequirementStates");

        migrationBuilder.DropTable(name: "SourceDocuments");

        migrationBuilder.DropTable(name: "Tasks");

        migrationBuilder.DropTable(name: "Users");

        // Last, because it is the principal of the only cascading foreign key in the schema.
        migrationBuilder.DropTable(name: "Requirements");
    }
}
