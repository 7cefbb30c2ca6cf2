using System;
using System.Collections.Generic;

namespace DalviZa.Infrastructure.Services;

public partial class FenvarexWorkspace
{
    /// <summary>
    /// One obligation on the Today screen: the record it belongs to,
    /// its category, the item and what it still needs, its due date
    /// (if any), its owner and the state of its evidence.
    /// Derived value equality (the screen compares briefs).
    /// </summary>
    public partial record TodayObligation
    {
        private readonly DateOnly? due = Due;
        private readonly string owner = Owner, evidenceState = EvidenceState;

        /// <summary>
        /// Null when the obligation has no due date; the init accessor stores into the backing
        /// field, so the value is fixed once the record is built.
        /// </summary>
        public DateOnly? Due
        {
            get => due;
            init => due = value;
        }

        /// <summary>
        /// Owner and EvidenceState are set only at construction, like Due; with-expressions copy
        /// the record and re-run these init accessors.
        /// </summary>
        public string Owner
        {
            get => owner;
            init => owner = value;
        }

        /// <summary>
        /// A plain string, so two briefs compare equal only when the evidence state text matches
        /// exactly, case included.
        /// </summary>
        public string EvidenceState
        {
            get => evidenceState;
            init => evidenceState = value;
        }
    }

    /// <summary>
    /// Today as one read model: the featured deadline and its tone,
    /// the next deadline after it, the run start, the milestones,
    /// the obligations and the per-year counts for the year ahead.
    /// </summary>
    public record TodayScreenBrief(
        DalviZa.Domain.Services.DeadlineInfo? Featured,
        DalviZa.Domain.Services.TodayPlanning.FeaturedState FeaturedTone,
        DalviZa.Domain.Services.DeadlineInfo? NextAfter,
        DateOnly? RunStart,
        List<(DateOnly date, string label, bool done)> Milestones,
        List<TodayObligation> Obligations,
        List<(int year, int count)> YearAhead);

    /// <summary>
    /// Today's "Remote round" strip: the number of items, how many
    /// have evidence, are in progress or are verified, and the name
    /// of the next event.
    /// </summary>
    public record RemoteRoundSummary(int Items, int WithEvidence, int InProgress,
        int Verified, string NextEvent);

    /// <summary>
    /// One Evidence item of the round's pack. Plain derived record
    /// with named members.
    /// Derived equality: no member is an identity.
    /// </summary>
    public record RoundPackItem(string Ref, string Title, string Wording, string PlainSummary,
        IReadOnlyList<(string Text, bool Required)> ExpectedExamples, string Notes,
        string NextAction, string Readiness, string Applicability, string OwnerName,
        IReadOnlyList<(string Label, string File, string Effective, string Review)> Evidence);
}
