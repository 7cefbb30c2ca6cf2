using System;
using System.IO;
using System.Text.Json;

namespace DalviZa.Infrastructure.Runtime;

/// <summary>
/// Per-user, per-machine UI preferences that must survive an application update.
/// Stored as JSON under <see cref="AppData.Root"/>.
/// </summary>
public sealed class AppConfig
{
    /// <summary>The last pack folder the user chose, so the next restore can offer it first.</summary>
    public string? PackRoot { get; set; }

    /// <summary>The last printer the user picked.</summary>
    public string? LastPrinter { get; set; }

    /// <summary>System, light, or dark.</summary>
    public string Appearance { get; set; } = "system";

    /// <summary>1.0 at the default size.</summary>
    public double TextScale { get; set; } = 1.0;

    /// <summary>True while the sidebar is collapped to icons only.</summary>
    public bool SidebarCollapsed { get; set; }

    /// <summary>True to disable slide/lift transitions app-wide.</summary>
    public bool ReduceMotion { get; set; }

    /// <summary>
    /// Where this preference file lives. Application code goes through
    /// <see cref="Load"/> and <see cref="Save"/>.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public static string ConfigPath => Path.Combine(AppData.Root, "app-config.json");

    /// <summary>
    /// Camel case keeps the keys on disk as packRoot, lastPrinter and so on; renaming a property
    /// drops its saved value back to the default on the next load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Read the preference file, or defaults when it does not exist yet or cannot be read.
    /// A damaged file must never stop the application from launching.
    /// </summary>
    public static AppConfig Load()
    {
        try
        {
            // A missing file is the normal first-run case, so it gets defaults without going
            // through the error stream.
            if (!File.Exists(ConfigPath)) return new AppConfig();
            // A file holding the JSON literal null deserializes to null, which falls back to
            // defaults here.
            return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath), JsonOpts) ?? new AppConfig();
        }
        catch (Exception ex)
        {
            // Any read or parse failure, such as malformed JSON or a locked file, ends here so
            // launch continues with defaults.
            Console.Error.WriteLine($"app-config.json unreadable, using defaults: {ex.Message}");
            return new AppConfig();
        }
    }

    /// <summary>
    /// Write the preference file. A failure is reported on the error stream and never thrown.
    /// </summary>
    public void Save()
    {
        try
        {
            // The root may not exist yet on a fresh machine, and WriteAllText does not create
            // folders.
            Directory.CreateDirectory(AppData.Root);
            // The whole file is replaced on each save; a partial write is caught below and not
            // retried.
            File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, JsonOpts));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"app-config.json could not be saved: {ex.Message}");
        }
    }
}
