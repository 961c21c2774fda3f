/*
 * Holds two UI helpers. NoteDictation is a panel with a start/stop button and a status line that
 * appends locally recognised speech to a supplied TextBox. PageWorkflow maps a page key to a fixed
 * list of steps and shows them as a numbered modal dialog. In NoteDictation, engine is the only
 * shared state: Toggle creates it, Stop alone clears and disposes it, and queued recognition
 * callbacks compare against it to ignore a recognizer that is no longer current.
 */
using System.Runtime.InteropServices;
using System.Speech.Recognition;
using System.Windows;
using System.Windows.Controls;

namespace LegalDesk.App;

/// <summary>
/// Private dictation for staff/case notes only. It captures speech
/// through Windows, converts it to text and closes the engine. No
/// audio or transcript is uploaded or stored by this feature.
/// </summary>
internal sealed class NoteDictation : StackPanel {
    private readonly TextBox note;
    private readonly Button toggle;
    private readonly TextBlock status;
    /// <summary>
    /// Non-null exactly while a dictation session exists.
    /// </summary>
    private SpeechRecognitionEngine? engine;

    internal NoteDictation(Window owner, TextBox note) {
        this.note = note;
        toggle = new Button { Content = "Start dictation", HorizontalAlignment = HorizontalAlignment.Left };
        status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Children.Add(toggle);
        Children.Add(status);
        toggle.Click += (_, _) => Toggle();
        // Switching away from the owner window ends listening, and the user must press Start
        // again.
        owner.Deactivated += (_, _) => Stop();
        owner.Closed += (_, _) => Stop();
    }

    private void Toggle() {
        if (engine is not null) {
            Stop();
            return;
        }
        try {
            SpeechRecognitionEngine recognizer = new();
            // The engine field is assigned before any setup call, so that the catch block's Stop
            // can dispose a partly configured recognizer.
            engine = recognizer;
            recognizer.LoadGrammar(new DictationGrammar());
            recognizer.SetInputToDefaultAudioDevice();
            // The handlers are queued onto the dispatcher so that the TextBox and status are only
            // touched on the UI thread.
            recognizer.SpeechRecognized += (_, args) => Dispatcher.InvokeAsync(() => {
                // A queued callback can run after Stop, or after a newer session has started, and
                // the identity check drops results from any other recognizer.
                if (engine != recognizer || string.IsNullOrWhiteSpace(args.Result.Text)) return;
                // A space is inserted only when the note already ends in a non-space character.
                // For example, "Client called" plus "at noon" gives "Client called at noon".
                string prefix = note.Text.Length == 0 || char.IsWhiteSpace(note.Text[^1]) ? "" : " ";
                string addition = prefix + args.Result.Text;
                // A MaxLength of 0 means no limit. With MaxLength 100 and 95 characters present,
                // the addition " at noon" (8 characters) exceeds the 5 remaining, so nothing is
                // appended and dictation stops.
                if (note.MaxLength > 0 && addition.Length > note.MaxLength - note.Text.Length) {
                    Stop();
                    status.Text = "Dictation stopped because the field has reached its text limit.";
                    return;
                }
                note.AppendText(addition);
                // AppendText leaves the caret where it was, so the caret is moved after the new
                // phrase.
                note.CaretIndex = note.Text.Length;
            });
            // The session ends this way after an error, and also after a cancel. Stop has already
            // cleared engine by then, so a cancel falls out at the identity check.
            recognizer.RecognizeCompleted += (_, args) => Dispatcher.InvokeAsync(() => {
                if (engine != recognizer) return;
                Stop();
                // This message overwrites the generic "Dictation stopped." text that Stop just
                // set.
                if (args.Error is not null) status.Text = "Dictation stopped. Check your microphone and Windows speech settings.";
            });
            // Multiple mode keeps recognising phrases until the session is cancelled.
            recognizer.RecognizeAsync(RecognizeMode.Multiple);
            toggle.Content = "Stop dictation";
            status.Text = "Listening locally (" + recognizer.RecognizerInfo.Culture.DisplayName + "). Review the text before saving.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or NotSupportedException or COMException or UnauthorizedAccessException) {
            Stop();
            status.Text = "Dictation could not start. Check your microphone and installed Windows speech language.";
        }
    }

    /// <summary>
    /// Calling this twice is harmless, because engine is cleared before cancelling. A cancel that
    /// throws InvalidOperationException is ignored, and disposal runs regardless.
    /// </summary>
    private void Stop() {
        SpeechRecognitionEngine? recognizer = engine;
        if (recognizer is null) return;
        engine = null;
        try { recognizer.RecognizeAsyncCancel(); }
        catch (InvalidOperationException) { }
        finally { recognizer.Dispose(); }
        toggle.Content = "Start dictation";
        status.Text = "Dictation stopped.";
    }
}

internal static class PageWorkflow {
    /// <summary>
    /// Keys must match exactly, with case counted. Any other key yields an empty array.
    /// </summary>
    internal static string[] ForPage(string page) => page switch {
        "dashboard" => ["Review your firm and license details", "Check upcoming hearings and overdue tasks", "Open the relevant page from the sidebar"],
        "clients" => ["Search for an existing client", "View details or add a client if needed", "Save the client, then select them when creating a case"],
        "cases" => ["Check for an existing case reference", "Add a case and select the client and court", "Save, then use the case in hearings, tasks, or documents"],
        "hearings" => ["Select the linked case", "Record the hearing date, time, and purpose", "Save and review the date in Calendar"],
        "tasks" => ["Choose the work to track", "Set a due date, assignee, and status", "Save and update the status as work progresses"],
        "documents" => ["Choose Import document and select a file", "Link it to the case and confirm the import", "Select a document to open its viewing copy"],
        "invoices" => ["Check the case and existing invoices", "Add the invoice and amount", "Review the balance after recording payments"],
        "payments" => ["Check the existing payment records", "Select the invoice and enter payment details", "Save and verify the invoice balance"],
        "expenses" => ["Search for the expense to avoid duplicates", "Enter the date, category, and amount", "Review the details and save the entry"],
        "courts" => ["Search the court directory", "Review an existing court or add a missing one", "Select the saved court on the case form"],
        "employees" => ["Search for the employee", "View details or add an employee record", "Use the saved employee when assigning work"],
        "inquiries" => ["Search for an existing inquiry", "Record the prospective client's details", "Schedule a consultation or convert the inquiry when appropriate"],
        "consultations" => ["Select the related inquiry", "Set the date, time, and consultation details", "Save and check the entry in Calendar"],
        "calendar" => ["Search the combined schedule", "Review the date and related record", "Open Hearings, Consultations, or Tasks to update the source"],
        "subscription" => ["Review the current license status", "Use the available renewal or activation option", "Refresh the status and confirm the new expiry date"],
        "drive" => ["Connect the Primary Owner's Google Drive and confirm consent", "Save the recovery key securely and create a backup", "Verify a backup before using it for recovery"],
        "settings" => ["Choose firm details, users, access, or license settings", "Review the current values and permissions", "Save or apply the changes and confirm the result"],
        "audit" => ["Search the audit history", "Review the action, account, and time", "Cross-check the corresponding record when needed"],
        _ => []
    };

    /// <summary>
    /// With an empty step list the dialog shows only the heading, the role note and Close.
    /// </summary>
    internal static void Show(Window owner, string title, IReadOnlyList<string> steps) {
        Window dialog = new() {
            Title = title + " workflow",
            Width = 460,
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        DialogLayout.FitContent(dialog);
        StackPanel panel = new() { Margin = new Thickness(22) };
        dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(new TextBlock {
            Text = title + " workflow",
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });
        for (int i = 0; i < steps.Count; i++) {
            // An arrow is placed between step boxes, never before the first one.
            if (i > 0) panel.Children.Add(new TextBlock { Text = "↓", FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center });
            TextBlock item = new() { Text = $"{i + 1}. {steps[i]}", TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(new Border {
                Child = item,
                Padding = new Thickness(12),
                Background = (System.Windows.Media.Brush)owner.FindResource("PaperBrush"),
                BorderBrush = (System.Windows.Media.Brush)owner.FindResource("LineBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6)
            });
        }
        panel.Children.Add(new TextBlock { Text = "Available actions depend on your role and license.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 6) });
        // IsCancel lets the button or the Escape key close the modal dialog.
        Button close = new() { Content = "Close", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
        panel.Children.Add(close);
        dialog.ShowDialog();
    }
}
