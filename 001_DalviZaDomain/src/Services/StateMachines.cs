/*
 * Holds the allowed-move tables for evidence review and requirement readiness, plus role checks
 * for who may set each target state. The transition checks only look up the tables, and the
 * permission checks only look at the role, so neither kind of method consults the other. A caller
 * that wants both rules enforced has to call one of each, for example CanTransitionReadiness and
 * then MayApplyReadiness.
 */
using DalviZa.Domain.Entities;

namespace DalviZa.Domain.Services;

/// <summary>
/// Legal transition graphs. Readiness and acceptance stay separate states, and
/// each state has an explicit actor permission.
/// </summary>
public static class StateMachines
{
    /// <summary>
    /// Evidence moves forward one step at a time. NeedsRework has to return to Draft before it can
    /// be ready for review again. Retired has no exits and is reachable only from ManagerVerified.
    /// </summary>
    private static readonly Dictionary<EvidenceReviewState, EvidenceReviewState[]> EvidenceAllowed = new()
    {
        [EvidenceReviewState.Draft] = [EvidenceReviewState.ReadyForReview],
        [EvidenceReviewState.ReadyForReview] = [EvidenceReviewState.ManagerVerified, EvidenceReviewState.NeedsRework],
        [EvidenceReviewState.NeedsRework] = [EvidenceReviewState.Draft],
        [EvidenceReviewState.ManagerVerified] = [EvidenceReviewState.Retired],
        [EvidenceReviewState.Retired] = [],
    };

    /// <summary>
    /// Only adjacent forward steps are listed, so NotStarted to ReadyForReview is rejected. Every
    /// backward move lands on InProgress, except InProgress going back to NotStarted.
    /// </summary>
    private static readonly Dictionary<RequirementReadiness, RequirementReadiness[]> ReadinessAllowed = new()
    {
        [RequirementReadiness.NotStarted] = [RequirementReadiness.InProgress],
        [RequirementReadiness.InProgress] = [RequirementReadiness.ReadyForReview, RequirementReadiness.NotStarted],
        [RequirementReadiness.ReadyForReview] = [RequirementReadiness.ManagerVerified, RequirementReadiness.InProgress],
        [RequirementReadiness.ManagerVerified] = [RequirementReadiness.AssessorAccepted, RequirementReadiness.InProgress],
        // AssessorAccepted is absorbing.
        [RequirementReadiness.AssessorAccepted] = [],
    };

    /// <summary>
    /// A state missing from the table gives false rather than throwing, and no list contains its
    /// own key, so a move from a state to itself is always false.
    /// </summary>
    public static bool CanTransitionEvidence(EvidenceReviewState from, EvidenceReviewState to) =>
        EvidenceAllowed.TryGetValue(from, out var allowed) && allowed.Contains(to);

    public static bool CanTransitionReadiness(RequirementReadiness from, RequirementReadiness to) =>
        ReadinessAllowed.TryGetValue(from, out var allowed) && allowed.Contains(to);

    /// <summary>Who may set a given readiness. Surveyors may move work up to review
    /// but can never verify or accept it.</summary>
    public static bool MayApplyReadiness(RequirementReadiness target, UserRole actor) => target switch
    {
        RequirementReadiness.NotStarted or RequirementReadiness.InProgress => actor is UserRole.OwnerAdmin or UserRole.Contributor or UserRole.ManagerReviewer,
        RequirementReadiness.ReadyForReview => actor is UserRole.OwnerAdmin or UserRole.Contributor or UserRole.ManagerReviewer,
        RequirementReadiness.ManagerVerified => actor is UserRole.OwnerAdmin or UserRole.ManagerReviewer,
        RequirementReadiness.AssessorAccepted => actor is UserRole.OwnerAdmin or UserRole.ManagerReviewer,
        _ => false,
    };

    /// <summary>
    /// Only the ManagerVerified target is restricted. Every other target, including Retired, is
    /// allowed for any role except ReviewerReadOnly.
    /// </summary>
    public static bool MayVerifyEvidence(EvidenceReviewState target, UserRole actor) => target switch
    {
        EvidenceReviewState.ManagerVerified => actor is UserRole.OwnerAdmin or UserRole.ManagerReviewer,
        _ => actor != UserRole.ReviewerReadOnly,
    };

    public static bool MayConfirmAssessorAcceptance(UserRole actor) =>
        actor is UserRole.OwnerAdmin or UserRole.ManagerReviewer;
}
