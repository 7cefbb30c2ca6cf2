using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DalviZa.Infrastructure.Persistence.Migrations;

public partial class InitialCreate : Migration
{
    /// <summary>
    /// Down reverses the initial schema by dropping every table, so rolling back past this
    /// migration deletes all stored data.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(name: "AuditEvents");

        migrationBuilder.DropTable(name: "EvidenceItems");

        migrationBuilder.DropTable(name: "EvidenceLinks");

        migrationBuilder.DropTable(name: "InterpretationIssues");

        migrationBuilder.DropTable(name: "Pharmacies");

        migrationBuilder.DropTable(name: "PrintJobs");

        migrationBuilder.DropTable(name: "PrintPresets");

        migrationBuilder.DropTable(name: "RequirementEvidenceExamples");

        migrationBuilder.DropTable(name: "RequirementStates");

        migrationBuilder.DropTable(name: "SourceDocuments");

        migrationBuilder.DropTable(name: "Tasks");

        migrationBuilder.DropTable(name: "Users");

        // Requirements is dropped last, presumably because other tables reference it and must be
        // gone first.
        migrationBuilder.DropTable(name: "Requirements");
    }
}
