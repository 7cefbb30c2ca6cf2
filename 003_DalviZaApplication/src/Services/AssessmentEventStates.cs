namespace DalviZa.Application.Services;

/// <summary>
/// The AssessmentEvent.State strings that the workspace matches on.
/// </summary>
public static class AssessmentEventStates
{
    public const string Planned = "Planned";
    public const string InProgress = "InProgress";
}
