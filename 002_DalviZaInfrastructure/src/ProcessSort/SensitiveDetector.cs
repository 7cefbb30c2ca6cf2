using System.Text.RegularExpressions;

namespace DalviZa.Infrastructure.ProcessSort;

/// <summary>
/// Privacy guard. The destructive prompts can exist to protect private material (HR
/// documents, clinical information). This detector scans a file's name and the start of
/// its TEXT for markers of sensitive content.
///
/// Every rule's flag emits a reviewable CATEGORY and REASON, never the material itself.
/// These are statements about this file's content, never a classification of a person,
/// a patient, or a provider.
/// </summary>
public static partial class SensitiveDetector
{
    /// <summary>
    /// Both this and MedicareNumberShape must match somewhere in the same scanned text; neither
    /// alone raises the Medicare flag.
    /// </summary>
    [GeneratedRegex(@"\bmedicare\b|\bmedicare card\b|\bMRN\b|\bmedical record number\b|\bconcessional card\b", RegexOptions.IgnoreCase)]
    private static partial Regex MedicareWords();

    /// <summary>
    /// Accepts 4+5+1 digits with optional single space or hyphen separators, so "2123 45670 1" and
    /// "2123456701" both match.
    /// </summary>
    [GeneratedRegex(@"\b\d{4}[\s-]?\d{5}[\s-]?\d{1}\b")]
    private static partial Regex MedicareNumberShape();

    [GeneratedRegex(@"\bconf(?:idential)?\b.*\b(patient|resident|consumer|clinical|pharmacotherapy)\b|\b(patient|resident|consumer|clinical|pharmacotherapy)\b.*\bconf(?:idential)?\b", RegexOptions.IgnoreCase)]
    private static partial Regex ConfidentialPatient();

    [GeneratedRegex(@"\b(payroll|salary|performance review|disciplinary|roster(?!\s*note)|shift times)\b", RegexOptions.IgnoreCase)]
    private static partial Regex PersonnelWords();

    [GeneratedRegex(@"\b(password|passphrase|api[- ]?key|secret|credentials?)\b", RegexOptions.IgnoreCase)]
    private static partial Regex CredentialWords();

    /// <summary>
    /// Requires a label, then ':' or '=', then at least six non-space characters, so "password:
    /// hunter" flags but "password: abc" or prose mentioning passwords does not.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(password|passphrase|api[- ]?key|secret|credential)\b\s*[:=]\s*\S{6,}")]
    private static partial Regex CredentialValue();

    // Word-BOUNDED, case-insensitive, so {manual} does not match "manually" in ordinary
    // prose. “Procedure Guide” and similar titles are exactly what policies and flyers
    // are named, so plural policy-shape words also suppress the personnel flag.
    [GeneratedRegex(@"(?i)(?<![A-Za-z])(policy|policies|procedure|procedures|sop|sops|guide|guides|template|templates|checklist|checklists|kit|kits|plan|plans|to[\s-]?do|manual)(?![A-Za-z])")]
    private static partial Regex PolicyShapeWords();

    /// <summary>
    /// Only dd.mm.yy(yy) style with two-digit day and month; the label may come before or after the
    /// date on the same line, since '.' does not cross newlines.
    /// </summary>
    [GeneratedRegex(@"\b\d{2}[./]\d{2}[./]\d{2,4}\b.*\b(dob|date of birth|birth date)\b|\b(dob|date of birth|birth date)\b.*\b\d{2}[./]\d{2}[./]\d{2,4}\b", RegexOptions.IgnoreCase)]
    private static partial Regex DobPaired();

    /// <summary>Returns reviewable flags for sensitive-content markers. Never emits the
    /// matched text — only that a category is present.</summary>
    public static List<string> Detect(string text, string fileName)
    {
        var flags = new List<string>();
        // A null text is treated as empty so the filename alone is still scanned.
        if (text is null) text = "";
        // Only the first 6000 characters of text are scanned; a marker beyond that is never seen.
        // The newline keeps filename and text from joining into one word.
        var haystack = fileName + "\n" + (text.Length > 6000 ? text[..6000] : text);
        // A policy/guide/form title can legitimately name workforce documents. Personnel
        // is a strong text feature, but it is not flagged when the filename is already
        // identifiable as such material.
        bool identifiablySafe = PolicyShapeWords().IsMatch(fileName ?? "");
        // Policy-shaped filenames suppress only the personnel flag; every other category is still
        // raised for them.
        if (MedicareNumberShape().IsMatch(haystack) && MedicareWords().IsMatch(haystack))
            flags.Add("a Medicare-number-shaped identifier appears near Medicare wording");
        if (ConfidentialPatient().IsMatch(haystack))
            flags.Add("patient/confidential marker (clinical confidentiality)");
        if (PersonnelWords().IsMatch(haystack) && !identifiablySafe)
            flags.Add("personnel/workforce content (rosters, payroll, performance)");
        if (CredentialWords().IsMatch(haystack) && CredentialValue().IsMatch(haystack))
            flags.Add("credential value content (a password/passphrase/key with an assigned value)");
        // A date of birth must be PAIRED with DOB/birth-date wording — not a raw 8-digit
        // pattern, which false-positives on content codes (06.02.2017) and
        // incident/record numbers. Mirrors the Medicare near-wording pairing rule above.
        if (DobPaired().IsMatch(haystack))
            flags.Add("a date of birth is paired with a date-of-birth label");
        return flags;
    }
}
