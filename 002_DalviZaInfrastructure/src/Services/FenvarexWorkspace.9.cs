using Microsoft.EntityFrameworkCore;
using DalviZa.Application.Abstractions;
using DalviZa.Domain;
using DalviZa.Infrastructure.Data;
using DalviZa.Infrastructure.Printing;

namespace DalviZa.Infrastructure.Services;

/// <summary>
/// Carries one computed snapshot for the views, built from the data contract: counts, mapped
/// requirements, exceptions, rounds, task cards and the items for a round pack.
/// </summary>
public record FenvarexWorkspace(
    FenvarexDataContract Contract,
    int TotalCount,
    IReadOnlyList<FenvarexDataContractMapper.MappedRequirement> Mapped,
    int AnchoringUncertainAttempts,
    FenvarexWorkspace.ExecutionSummaryView Summary,
    IReadOnlyList<FenvarexWorkspace.ExceptionView> Exceptions,
    IReadOnlyList<FenvarexWorkspace.RoundInfo> RoundInfos,
    IReadOnlyList<FenvarexWorkspace.TaskCardView> Tasks,
    IReadOnlyList<FenvarexWorkspace.RoundPackItem> Pack)
{
    public record ExecutionSummaryView(
        int Ready, int InProgress, int NotStarted, int Unknown,
        int NotApplicable, int Accepted, int ExceptionCount);

    public record ExceptionView(string Ref, string Title, string Summary, string? Owner, string ReadinessLabel);

    public record RoundInfo(string Id, string Title, string Source, string Status, string Note, int Progress);

    public record TaskCardView(string Title, string Owner, string Due, string State, string? ItemRef, bool Overdue);

    /// <summary>
    /// Readiness, applicability and review travel as strings, so PdfComposer.EnumLabel turns them
    /// into labels. RoundId may be null.
    /// </summary>
    public record RoundPackItem(
        string Ref, string Title, string Readiness, string Applicability,
        string? OwnerName, string Wording, string? NextAction, string? Notes, string? RoundId,
        string? PlainSummary,
        IReadOnlyList<(string Text, bool Required)> ExpectedExamples,
        IReadOnlyList<(string Label, string File, string Effective, string Review)> Evidence);
}
