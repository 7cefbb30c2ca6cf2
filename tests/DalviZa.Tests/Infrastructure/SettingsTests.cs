/*
 * Checks two kinds of settings. Pharmacy profile dates saved to the database drive the deadline
 * list and today's featured deadline. Appearance choices round-trip through app-config.json in the
 * data folder named by an environment variable.
 */
using DalviZa.Domain;
using DalviZa.Domain.Services;
using DalviZa.Infrastructure.Runtime;

namespace DalviZa.Tests.Infrastructure;

public class SettingsTests
{
    [Fact]
    public void Saved_profile_dates_drive_the_known_deadlines_and_todays_featured_one()
    {
        using var w = new Workbench();
        var today = new DateOnly(2026, 12, 14);
        // Baseline: the featured deadline before any profile is saved, for comparison after the
        // edit.
        Assert.Equal(new DateOnly(2027, 6, 30), w.Workspace.TodayBrief(today).Featured!.Date);

        // As SettingsView.SaveProfile does: the tracked pharmacy row, changed and saved.
        var ph = w.Workspace.EnsurePharmacy(false);
        ph.Name = "Riverside Pharmacy";
        ph.OnsiteAssessmentDate = new DateOnly(2027, 2, 15);
        ph.CycleStartDate = new DateOnly(2025, 3, 1);
        ph.ServiceScopeFlags = (long)ServiceScopeFlag.Prescribing;
        w.Db.SaveChanges();

        // Passing true includes planning-only deadlines tied to interpretation issues; passing
        // false, as on a later line, leaves them out.
        var deadlines = w.Workspace.PharmacyDeadlines(true);
        Assert.Contains(deadlines, d => d.Kind == DeadlineKind.ProviderConfirmed && d.Date == new DateOnly(2027, 2, 15));
        Assert.Contains(deadlines, d => d.InterpretationIssueKey == "ISSUE-CANCELWINDOW" && d.PlanningOnly);
        // The first annual attestation falls on the first anniversary of the cycle start.
        Assert.Contains(deadlines, d => d.Date == new DateOnly(2026, 3, 1) && d.Explanation.EndsWith("(year 1)"));
        Assert.DoesNotContain(w.Workspace.PharmacyDeadlines(false), d => d.PlanningOnly);
        // The saved onsite assessment date falls before the earlier featured date, so it becomes
        // the featured deadline.
        Assert.Equal(new DateOnly(2027, 2, 15), w.Workspace.TodayBrief(today).Featured!.Date);
        Assert.Equal("Riverside Pharmacy", w.Workspace.EnsurePharmacy(false).Name);
    }

    [Fact]
    public void Appearance_is_kept_in_app_config_json()
    {
        var data = Directory.CreateTempSubdirectory("folio-config-").FullName;
        var before = Environment.GetEnvironmentVariable("FENVAREX_DATA_DIR");
        try
        {
            // The variable is restored in finally; if it was unset before, setting null removes it
            // again.
            Environment.SetEnvironmentVariable("FENVAREX_DATA_DIR", data);
            var config = AppConfig.Load();
            config.Appearance = "dark";
            config.SidebarCollapsed = true;
            config.Save();
            Assert.True(File.Exists(Path.Combine(data, "app-config.json")));
            var again = AppConfig.Load();
            // A fresh Load returns what Save wrote.
            Assert.Equal(("dark", true), (again.Appearance, again.SidebarCollapsed));
        }
        finally { Environment.SetEnvironmentVariable("FENVAREX_DATA_DIR", before); }
    }
}
