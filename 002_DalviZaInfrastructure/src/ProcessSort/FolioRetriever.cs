using System;
using System.Collections.Generic;

namespace DalviZa.Infrastructure.ProcessSort;

/// <summary>
/// A suite procedure offered to the matcher as a candidate target.
/// </summary>
public sealed record FolioCandidate(
    Guid Id,
    string Ref,
    string RefKind,
    string Title,
    string Summary,
    IReadOnlyList<string> Examples);

/// <summary>
/// One ranked target for a requirement: reference, score and rationale, plus the model
/// that produced it.
/// </summary>
public sealed record FolioSuggestion(
    Guid RequirementId,
    string Ref,
    string RefKind,
    string Title,
    double Score,
    string Rationale,
    string Model,
    string ModelVersion);
