namespace DalviZa.Desktop
{
    /// <summary>
    /// Ok is the first member, so it is the default value of an uninitialised NoticeTone.
    /// </summary>
    public enum NoticeTone { Ok, Error, Info }

    public interface IPagePrintRequest
    {
        void OpenPrintRequest();
    }

    /// <summary>
    /// Declares both focusing the search and setting its filter text.
    /// </summary>
    public interface IPageSearchFocus
    {
        void FocusSearch();
        void SetFilter(string text);
    }
}

namespace DalviZa.Desktop.ViewModels
{
    public enum ShellPage
    {
        /// <summary>
        /// Loading is the first member, so an unassigned ShellPage defaults to it.
        /// </summary>
        Loading,
        Onboarding,
        Login,
        Today,
        Requirements,
        Documents,
        Tasks,
        Registers,
        People,
        Assessments,
        Library,
        PrintCentre,
        Settings
    }
}
