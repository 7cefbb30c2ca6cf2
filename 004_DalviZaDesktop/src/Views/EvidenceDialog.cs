/*
 * Collects the details of one piece of evidence in a modal form and returns them through read-only
 * properties after the window closes. Attach checks the form, records true in a completion source
 * and closes; Cancel records false. The caller shows the window, checks Confirmed, then reads the
 * other properties. They read straight from the controls, and only the title is trimmed. Nothing
 * is saved here; the values are only handed back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DalviZa.Domain;

namespace DalviZa.Desktop.Views;

/// <summary>Attach evidence to the selected requirement. Uploading never sets compliance;
/// the dialog requires a written redaction attestation when a document contains patient data.</summary>
public sealed class EvidenceDialog : Window
{
    private readonly TextBox _title;
    private readonly ComboBox _kind;
    private readonly TextBox _scope;
    private readonly DatePicker _from, _to;
    private readonly CheckBox _patientData;
    private readonly TextBox _attestation;
    private readonly TextBox _rationale;
    /// <summary>
    /// Set once, by Attach or Cancel; a title-bar close leaves it unset, which Confirmed treats as
    /// not confirmed.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs = new();
    /// <summary>
    /// Shows the standing guidance at first and is overwritten by each failed check.
    /// </summary>
    private readonly TextBlock _message;

    public EvidenceDialog(Control owner)
    {
        Title = "Attach evidence";
        Width = 640; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _title = new TextBox { Watermark = "Evidence title (required)" };
        // The items are the enum's names, and Kind casts the selected index back to the enum.
        _kind = new ComboBox { ItemsSource = Enum.GetNames<EvidenceKind>(), SelectedIndex = 0, MinWidth = 220 };
        _scope = new TextBox { Watermark = "Scope (e.g. compounding facility, retail floor)", MinWidth = 240 };
        _from = new DatePicker();
        _to = new DatePicker();
        _patientData = new CheckBox { Content = "Contains patient-identifying data (redaction attestation required)" };
        _attestation = new TextBox
        {
            Watermark = "Redaction attestation: what was redacted, who reviewed it, when",
            TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, MinHeight = 54,
        };
        _rationale = new TextBox { Watermark = "Why this document supports the requirement (required for evidence not yet verified)", TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, MinHeight = 54 };
        _message = new TextBlock { Classes = { "small" }, TextWrapping = TextWrapping.Wrap };

        var attach = new Button { Content = "Attach and link", Classes = { "primary" }, MinWidth = 130 };
        var cancel = new Button { Content = "Cancel", MinWidth = 80 };
        // Checks run in order and stop at the first failure, leaving the window open with the
        // reason shown: the title first, then the attestation, but only when the patient-data box
        // is ticked. Example: a title with the box ticked and an empty attestation shows the
        // second message and does not close.
        attach.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(_title.Text)) { _message.Text = "An evidence title is required."; return; }
            if (_patientData.IsChecked == true && string.IsNullOrWhiteSpace(_attestation.Text))
            {
                _message.Text = "Describe the redaction attestation (what was removed, who reviewed it). "
                    + "Evidence containing patient data without an attestation is deleted unread by the program (Rule 31).";
                return;
            }
            _tcs.TrySetResult(true);
            Close();
        };
        cancel.Click += (_, _) => { _tcs.TrySetResult(false); Close(); };

        Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 12,
            Children =
            {
                new TextBlock { Classes = { "h3" }, Text = "Attach evidence" },
                _title,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { _kind, _scope } },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { Ui.FormField("EFFECTIVE FROM", _from), Ui.FormField("EFFECTIVE TO (OPTIONAL)", _to) } },
                _patientData,
                _attestation,
                _rationale,
                _message,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8,
                    Children = { cancel, attach },
                },
            },
        };
        // Set after the layout is built as the starting text; a failed Attach replaces it.
        _message.Text = "Uploading a file never sets compliance. Patient-identifying content must be removed from the document itself, "
            + "not hidden behind a drawn black box from an unverified tool.";
        _ = owner;
    }

    /// <summary>
    /// True only after Attach passed its checks; Cancel or a title-bar close gives false.
    /// </summary>
    public bool Confirmed => _tcs.Task is { IsCompletedSuccessfully: true, Result: true };
    public string TitleText => _title.Text?.Trim() ?? "";
    /// <summary>
    /// A SelectedIndex of -1 (nothing selected) is clamped to 0, so Kind falls back to enum value
    /// 0.
    /// </summary>
    public EvidenceKind Kind => (EvidenceKind)Math.Max(_kind.SelectedIndex, 0);
    /// <summary>
    /// Takes only the DateTime part of the picker's offset value, so the date stays as picked, with
    /// no time-zone conversion.
    /// </summary>
    public DateOnly? EffectiveFrom => _from.SelectedDate is { } d ? DateOnly.FromDateTime(d.DateTime) : null;
    public DateOnly? EffectiveTo => _to.SelectedDate is { } d ? DateOnly.FromDateTime(d.DateTime) : null;
    /// <summary>
    /// IsChecked is a nullable bool, and only an explicit true counts.
    /// </summary>
    public bool HasPatientData => _patientData.IsChecked == true;
    public string PatientDataAttestation => _attestation.Text ?? "";
    public string Rationale => _rationale.Text ?? "";
    public string Scope => _scope.Text ?? "";
}
