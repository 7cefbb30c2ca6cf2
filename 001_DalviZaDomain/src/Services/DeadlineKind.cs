namespace DalviZa.Domain.Services;

/// <summary>
/// A calculated date is a *program* due date ("audit-ready by"), never a
/// *provider* due date (a surveillance window, a prescribing authority's
/// reporting date...). The two are never merged in the UI.
/// </summary>
public enum DeadlineKind
{
    /// The user's own internal task due date — a calendar reminder, nothing more.
    InternalTask,
    /// A date this program has worked out for its own readiness.
    ProgramCalculated,
    /// A date the assessing organisation or a prescribing authority has told us.
    ProviderConfirmed,
    /// A date that only gives context (worked out by arithmetic); never featured as a deadline.
    ContextOnly
}
