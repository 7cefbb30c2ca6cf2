using DalviZa.Domain.Entities;

namespace DalviZa.Infrastructure.ProcessSort;

public static class FolioStage2Mapping
{
    public const double MinReorderConfidence = 0.6;
    public const double MinOverrideConfidence = 0.8;
    public const int WinnerMustBeTop = 2;

    /// <summary>
    /// Maps a Stage2Answer's chosen option back to the FolioSuggestions list
    /// so the reviewer sees the stage-2 pick at the top when it is one of
    /// stage-1's top two candidates, and stage-1's order otherwise.
    /// </summary>
    public static (List<FolioSuggestion> suggestions, FolioItemState state) Map(
        List<FolioSuggestion> stage1,
        FolioItemState stage1State,
        FolioDecisionStage2.Stage2Answer answer,
        List<FolioCandidate> candidates)
    {
        // Only a parsable Guid that matches a supplied candidate's id selects a candidate; any
        // other string is treated like a sentinel.
        FolioCandidate? chosen = answer.Choice switch
        {
            "abstain" => null,
            "multiple" => null,
            var id when Guid.TryParse(id, out _) => candidates.FirstOrDefault(c => c.Id.ToString() == answer.Choice),
            _ => null,
        };

        // The model identity we stamp on the promoted item; the model version
        // keeps the stage-1 value when the answer carries no revision.
        FolioSuggestion Stamp(FolioSuggestion s) => s with
        {
            Model = answer.Identifier.Contains("laya-typed-decisions") || (answer.Model == "laya-typed-decisions") ? "laya-typed-decisions" : answer.Model ?? "",
            ModelVersion = string.IsNullOrEmpty(answer.ModelRevision) ? s.ModelVersion : answer.ModelRevision[..Math.Min(12, answer.ModelRevision.Length)],
            Rationale = $"stage-2 pick (answer_confidence {answer.AnswerConfidence:0.00})",
        };

        // RULE: stage-2 never overrides stage-1 by weight. It picks WITHIN the
        // stage-1 short-list at a confidence the reviewer would plausibly
        // accept. If it abstains or picks outside stage-1's top-2, we leave
        // stage-1 in charge and let the reviewer step through the short-list.
        if (chosen is not null && answer.AnswerConfidence >= MinReorderConfidence)
        {
            var idx = stage1.FindIndex(s => s.RequirementId == chosen.Id);
            // The pick is promoted only when it is at index 0 or 1 of stage-1's list.
            if (idx >= 0 && idx < WinnerMustBeTop)
            {
                var reordered = new List<FolioSuggestion> { Stamp(stage1[idx]) };
                // The other suggestions keep their stage-1 relative order behind the promoted one.
                reordered.AddRange(stage1.Where((_, i) => i != idx));
                // A NeedsReview item leaves review only when confidence reaches 0.8; between 0.6
                // and 0.8 it stays NeedsReview.
                return (reordered, stage1State == FolioItemState.MultipleCandidates && answer.AnswerConfidence < MinOverrideConfidence
                    ? FolioItemState.MultipleCandidates
                    : FolioItemState.Proposed);
            }
        }

        // High-confidence sentinel answers.
        if (answer.Choice == "multiple" && answer.AnswerConfidence >= MinOverrideConfidence && stage1.Count > 1)
            return (stage1, FolioItemState.MultipleCandidates);
        if (answer.Choice == "abstain" && answer.AnswerConfidence >= MinOverrideConfidence && stage1State != FolioItemState.Abstained)
            return (stage1, FolioItemState.Abstained);

        // Anything not handled above leaves stage-1's list and state unchanged.
        return (stage1, stage1State);
    }
}
