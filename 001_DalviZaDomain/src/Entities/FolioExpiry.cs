using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DalviZa.Domain.Entities;

public enum FolioBatchState
{
    Scanning, AwaitingStart, Running, Cancelling,
    NeedsReview, Completed, Cancelled, Failed,
    /// Paused by the user; Resume carries on from the items not yet processed.
    Stopped,
    /// Published with some items left out (unapproved or failed).
    PartiallyPublished
}

public enum FolioItemState
{
    Pending, Processing, Proposed, MultipleCandidates, Abstained,
    SensitiveHold, Duplicate, NeedsOcr, Unreadable, Unsupported,
    Oversized, SignatureRejected, Approved, Published, ExtractError, Cancelled
}

/// <summary>
/// A manifest-only date that could not become a typed requirement's ValidUntil
/// (a policy-review schedule, a recall action date, a potency due date). Never
/// in the core domain model — it is JSON on <see cref="FolioItem.ExpiryJson"/>.
/// </summary>
public sealed record FolioExpiryGuess(DateOnly ExpiresOn, string Hint)
{
    /// <summary>
    /// ExpiresOn of default marks "no guess"; FromJson never returns this and ToJson writes it as
    /// "{}".
    /// </summary>
    public static readonly FolioExpiryGuess None = new(default, "");

    /// <summary>
    /// Returns null for malformed JSON, "{}" or any payload whose date is default, so callers need
    /// only one null check.
    /// </summary>
    public static FolioExpiryGuess? FromJson(string json)
    {
        try
        {
            var g = JsonSerializer.Deserialize<FolioExpiryGuess>(json, FolioJson.Opts);
            return g is not null && g.ExpiresOn != default ? g : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// A default date serialises to "{}", which FromJson reads back as null, keeping the round trip
    /// consistent.
    /// </summary>
    public string ToJson() => ExpiresOn == default
        ? "{}"
        : JsonSerializer.Serialize(this, FolioJson.Opts);

    /// <summary>
    /// Expired strictly before today; due soon up to and including 90 days ahead. With today 1
    /// March, 30 May is due soon and 31 May gives "".
    /// </summary>
    public string Status(DateOnly today)
    {
        if (ExpiresOn == default) return "";
        return ExpiresOn < today ? "expired"
             : ExpiresOn <= today.AddDays(90) ? "due soon"
             : "";
    }
}

public static class FolioExpiry
{
    private static readonly Regex Cue = new(
        @"(?<hint>expir(?:es|y|y date|ing)|valid (?:until|to|through)|review (?:due|by|date)|due for review|next review)\W{0,20}?(?:on\s+|by\s+|:\s*)?(?<date>\d{4}-\d{1,2}-\d{1,2}|\d{1,2}[/.-]\d{1,2}[/.-]\d{4}|\d{1,2}\s+[A-Za-z]{3,9}\.?,?\s+\d{4})",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly string[] Formats =
    [
        "yyyy-M-d", "d/M/yyyy", "d.M.yyyy", "d-M-yyyy", "d MMM yyyy", "d MMMM yyyy", "d MMM, yyyy", "d MMMM, yyyy"
    ];

    /// <summary>
    /// Finds the first expiry, valid-until or review-due date that follows its cue in the text
    /// (day-first dates, as written in Australia); null when there is none.
    /// </summary>
    public static FolioExpiryGuess? Detect(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        foreach (Match m in Cue.Matches(text))
        {
            var raw = Regex.Replace(m.Groups["date"].Value, @"\s+", " ");
            if (DateOnly.TryParseExact(raw, Formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                || DateOnly.TryParseExact(raw.Replace(".", ""), Formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return new FolioExpiryGuess(d, m.Groups["hint"].Value.ToLowerInvariant());
        }
        return null;
    }
}

public static class FolioJson
{
    /// <summary>
    /// Case-insensitive camelCase so stored ExpiryJson and the other Folio JSON columns read back
    /// whichever casing wrote them.
    /// </summary>
    public static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
