using DalviZa.Domain;

namespace DalviZa.Application;

/// <summary>An evidence item's current link (or selected candidate) for the grids.</summary>
public record EvidenceLinkRow(Guid LinkId, Guid EvidenceItemId,
    string EvidenceTitle, EvidenceKind Kind, EvidenceReviewState ReviewState, LinkState State,
    string FileName, string Sha256, long FileBytes, DateOnly? EffectiveFrom, DateOnly? EffectiveTo,
    string Rationale, string Scope, bool ContainsPatientData);
