namespace DalviZa.Domain.Services;

using System.Collections.Generic;

/// <summary>
/// decision 220 hybrid (e): the oversized-acronym ledger. On an ACRONYM CHIP only, an
/// acronym that also carries a canonical long form renders as "{acronym} ({expansion})"
/// (tooltip = expansion). Display-vocabulary only: never an entity identity.
/// </summary>
public static class AcronymMap
{
    /// <summary>
    /// The lookup ignores case, so "uag" and "Uag" expand the same way as "UAG".
    /// </summary>
    private static readonly Dictionary<string, string> Map = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["UAG"] = "User Assessment Guide",
        ["STD"] = "the Standard (AS 85000:2024)",
        ["T&C"] = "Terms and Conditions",
        ["REM"] = "Remote assessment",
        ["SURVEILLANCE"] = "Remote assessment",
        ["HITLIST"] = "Readiness list",
        ["P1"] = "Priority 1",
        ["P2"] = "Priority 2",
        ["P3"] = "Priority 3",
        ["P4"] = "Priority 4",
    };

    /// <summary>Canonical expansion for the acronym, or false when it stays unexpanded.</summary>
    public static bool TryExpand(string acronym, out string expansion) =>
        Map.TryGetValue(acronym, out expansion!);
}
