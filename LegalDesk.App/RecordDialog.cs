/*
 * Builds a WPF add, edit or view form from a module's field list, with one control per field. Each
 * editable field registers a closure in inputs, and Values reads every closure again on each
 * access. The save handler checks required inputs, passes the values to OnSave, and shows any
 * thrown exception in the error text instead of closing. Suggestion lists come from fixed lists,
 * assignee names, active courts and values already saved in the module, each gated by module
 * access. The case court field can also open a browse dialog that merges active courts with a
 * court directory loaded once from an embedded resource.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LegalDesk.Core;

namespace LegalDesk.App;

public sealed class RecordDialog : Window
{
    /// <summary>
    /// Maps a field key to a closure that reads its control when called. Auto-numbered and
    /// timestamp fields skip registration, so they never appear in Values.
    /// </summary>
    private readonly Dictionary<string, Func<string>> inputs = new();
    /// <summary>
    /// Holds the record's version column as text; Values returns it under the _version key
    /// alongside the field values.
    /// </summary>
    private string? recordVersion;
    public Action<Dictionary<string, string>>? OnSave { get; set; }
    internal string HelpTopic { get; }

    public Dictionary<string, string> Values
    {
        get
        {
            // Every access re-reads the live controls, so the save handler takes one snapshot and
            // checks that same snapshot.
            var values = inputs.ToDictionary(pair => pair.Key, pair => pair.Value());
            if (recordVersion is not null) values["_version"] = recordVersion;
            return values;
        }
    }

    public RecordDialog(IDeskService store, Module module, Dictionary<string, object?>? record = null, bool readOnly = false)
    {
        HelpTopic = module.Key;
        SetResourceReference(StyleProperty, typeof(Window));
        recordVersion = Convert.ToString(record?.GetValueOrDefault("version"), CultureInfo.InvariantCulture);
        // The readOnly flag wins over whether a record was passed, so viewing an existing record
        // shows "View".
        Title = (readOnly ? "View " : record is null ? "Add " : "Edit ") + module.Title;
        Width = 590; Height = 700; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogLayout.FitContent(this);
        var panel = new DockPanel { Margin = new Thickness(20) };
        Content = panel;
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(actions, Dock.Bottom);
        panel.Children.Add(actions);
        var error = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,8,0,8), Visibility = Visibility.Collapsed };
        DockPanel.SetDock(error, Dock.Bottom); panel.Children.Add(error);
        var cancel = new Button { Content = readOnly ? "Close" : "Cancel", IsCancel = true }; actions.Children.Add(cancel);
        cancel.Click += (_,_) => Close();
        // The field loop fills this list after the save handler is attached; the handler reads it
        // only when clicked, so every required field is included.
        var requiredInputs = new List<(Field Field, FrameworkElement Input)>();
        if (!readOnly)
        {
            var save = new Button { Content = "Save record", IsDefault = true };
            actions.Children.Add(save);
            save.Click += (_, _) =>
            {
                error.Visibility = Visibility.Collapsed;
                try
                {
                    // Required checks run in field order, so the first empty field gets focus and
                    // its message, for example "Title is required." for a field labelled Title.
                    var values = Values;
                    foreach (var (field, input) in requiredInputs)
                        if (string.IsNullOrWhiteSpace(values[field.Key]))
                        {
                            input.BringIntoView(); input.Focus();
                            throw new ArgumentException($"{field.Label} is required.");
                        }
                    // DialogResult closes the dialog only if OnSave returned without throwing;
                    // otherwise the catch keeps the dialog open with the message.
                    OnSave?.Invoke(values); DialogResult = true;
                }
                catch (Exception ex)
                {
                    // Database exceptions get a fixed message; any other exception shows its own
                    // text.
                    error.Text = ex is System.Data.Common.DbException ? "Database operation failed. Check connectivity, duplicate references and linked records." : ex.Message;
                    error.Visibility = Visibility.Visible;
                }
            };
        }
        var scroll = new ScrollViewer { VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
        panel.Children.Add(scroll);
        var form = new StackPanel(); scroll.Content = form;
        if (!readOnly) form.Children.Add(new TextBlock { Text = "* Required field", Margin=new Thickness(0,0,0,8) });
        // Lazy runs store.List for this module at most once, and only if some field asks for
        // previously saved values.
        var savedRecords = new Lazy<IEnumerable<Dictionary<string, object?>>>(() => store.List(module.Key));
        var permissions = store.GetModuleAccess();
        // The Owner role can read every module; other users need an access level other than None
        // for that key.
        bool canRead(string key) => store.Current?.Role == LocalRole.Owner || permissions.GetValueOrDefault(key) != ModuleAccess.None;
        // Keeps only courts whose status equals the string "Active"; without read access to courts
        // the list is empty.
        var activeCourts = new Lazy<Dictionary<string, object?>[]>(() => (canRead("courts") ? store.List("courts") : [])
            .Where(row => Equals(row["status"], "Active")).ToArray());
        // Collects the values this field already holds across the module's saved records; null
        // values become empty strings, which are dropped when options are built.
        IEnumerable<string> selected(string key) => canRead(module.Key) ? savedRecords.Value.Select(row => Convert.ToString(row.GetValueOrDefault(key)) ?? "") : [];
        foreach (var field in module.Fields)
        {
            // Only a new case number in edit mode is auto-numbered; it shows a placeholder and
            // registers no input, so no number is sent.
            var autoNumber = module.Key=="cases" && field.Key=="number" && record is null && !readOnly;
            form.Children.Add(new TextBlock { Text=field.Label + (field.Required && !autoNumber && !readOnly ? " *" : ""), FontWeight=FontWeights.SemiBold });
            object? stored = record?.GetValueOrDefault(field.Key);
            var text = Convert.ToString(stored, CultureInfo.InvariantCulture) ?? "";
            if (autoNumber)
            {
                form.Children.Add(new TextBox { Text="Assigned automatically when saved", IsReadOnly=true, IsTabStop=false });
                continue;
            }
            // Timestamps are display only: a round-trip "O" value is shown in local time,
            // otherwise a placeholder. No input is registered.
            if (field.Kind == "timestamp")
            {
                var shown = record is null ? "Assigned automatically when saved" : "Not recorded";
                if (DateTimeOffset.TryParseExact(text, "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out var audit))
                    shown = audit.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
                form.Children.Add(new TextBox { Text=shown, IsReadOnly=true, IsTabStop=false }); continue;
            }
            // Money is stored in hundredths, so 150050 becomes "1500.50".
            if (field.Kind == "money" && stored is not null) text = (Convert.ToDecimal(stored) / 100m).ToString("0.00", CultureInfo.InvariantCulture);
            // View mode gets no suggestions. Most pairs combine fixed entries with saved values,
            // but the case court field offers only active court names.
            IEnumerable<string>? suggestions =
                readOnly ? null :
                (module.Key, field.Key) switch
                {
                    ("employees", "designation") => new[] { "Advocate", "Associate", "Senior Associate", "Partner", "Paralegal", "Legal Assistant", "Office Administrator", "Receptionist", "Accountant", "Clerk", "Intern" }.Concat(selected(field.Key)),
                    ("cases", "title") or ("cases", "number") => selected(field.Key),
                    ("cases","case_category") => new[]{"Family","Civil","Criminal"}.Concat(selected(field.Key)),
                    ("cases","advocate") => store.AssigneeNames().Concat(selected(field.Key)),
                    ("cases","court") => activeCourts.Value.Select(row => Convert.ToString(row["name"]) ?? ""),
                    ("cases","police_station") or ("cases","liu") or ("cases","official_case_type") or ("cases","court_registration_year") => selected(field.Key),
                    ("courts","district") or ("courts","bench") or ("courts","jurisdiction") => selected(field.Key),
                    ("inquiries","organization") or ("inquiries","source") or ("inquiries","practice_area") => selected(field.Key),
                    ("hearings","purpose") or ("consultations","purpose") => selected(field.Key),
                    (_, "state") => LocationSuggestions.States.Concat(selected(field.Key)),
                    (_, "assigned_to") => store.AssigneeNames().Concat(selected(field.Key)),
                    _ => null
                };
            // Dates are checked before suggestions, so a date field always gets a picker. A new
            // required date defaults to today, and an unparsable stored value shows blank and
            // reads back as "".
            if (field.Kind == "date")
            {
                DatePicker picker = new();
                picker.SelectedDate = DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
                    ? day
                    : record is null && field.Required ? DateTime.Today : null;
                picker.IsEnabled = !readOnly;
                inputs[field.Key] = () => picker.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
                form.Children.Add(picker);
            }
            else if (suggestions is not null)
            {
                // Trims, drops blanks, removes case-insensitive duplicates keeping the first
                // spelling, then sorts. For example, "Civil" and " civil " give a single "Civil".
                var options = suggestions.Select(option => option.Trim()).Where(option => option.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(option => option, StringComparer.CurrentCultureIgnoreCase).ToArray();
                // The combo is editable, so typed text that is not in the list is saved as typed.
                ComboBox combo = new(){IsEditable=true,IsTextSearchEnabled=true,ItemsSource=options,Text=text};
                inputs[field.Key] = () => combo.Text;
                form.Children.Add(combo);
            }
            else if (field.Key is "state" or "assigned_to")
            {
                ComboBox combo = new()
                {
                    IsEditable=true,
                    IsTextSearchEnabled=true,
                    IsEnabled=!readOnly,
                    ItemsSource=field.Key=="state"?LocationSuggestions.States:store.AssigneeNames(),
                    Text=text
                };
                inputs[field.Key] = () => combo.Text;
                form.Children.Add(combo);
            }
            else if (field.Kind is "choice" or "reference")
            {
                ComboBox combo = new(){IsEnabled=!readOnly}; combo.DisplayMemberPath="Label"; combo.SelectedValuePath="Value";
                List<Choice> choices = [];
                // Optional fields get an empty-valued "— None —" entry, so clearing the field
                // saves "".
                if (!field.Required) choices.Add(new("", "— None —"));
                if (field.Kind == "choice") choices.AddRange(field.Options.Select(o => new Choice(o, o)));
                else if (canRead(field.Reference!)) choices.AddRange(store.List(field.Reference!).Select(r => new Choice(Convert.ToString(r["id"])!, Label(field.Reference!, r))));
                // Keeps a stored value selectable when it is missing from the list. If the
                // reference cannot be read, it is shown as "Existing linked record".
                if (text.Length > 0 && choices.All(c => c.Value != text)) choices.Add(new(text, field.Reference is not null && !canRead(field.Reference) ? "Existing linked record" : text));
                // A disabled combo still returns its stored value and is left out of the required
                // checks.
                if (field.Reference is not null && !canRead(field.Reference)) combo.IsEnabled=false;
                combo.ItemsSource = choices;
                combo.SelectedValue = text;
                // A new choice field with no match selects the first entry: "— None —" if
                // optional, otherwise the first option.
                if (combo.SelectedIndex < 0 && record is null && field.Kind=="choice") combo.SelectedIndex = 0;
                inputs[field.Key] = () => Convert.ToString(combo.SelectedValue) ?? "";
                form.Children.Add(combo);
            }
            else
            {
                var multiline = field.Kind=="multiline";
                TextBox box=new(){Text=text,IsReadOnly=readOnly,AcceptsReturn=multiline,TextWrapping=TextWrapping.Wrap,MinHeight=multiline?90:36,MaxLength=10000};
                if (multiline && !readOnly)
                {
                    box.Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-US");
                    box.SpellCheck.IsEnabled = true;
                }
                inputs[field.Key] = () => box.Text;
                form.Children.Add(box);
            }
            // Every branch that reaches here added its input control last, so this is the control
            // just built.
            var input = (FrameworkElement)form.Children[^1];
            if (!readOnly && field.Kind=="multiline" && input is TextBox dictationBox)
                form.Children.Add(new NoteDictation(this, dictationBox));
            // Only enabled inputs are checked as required, which skips unreadable references.
            if (field.Required && !readOnly && input.IsEnabled)
                requiredInputs.Add((field, input));
            // Court choices come from the browse dialog as text, because the combo stores court
            // names, not ids.
            if (module.Key == "cases" && field.Key == "court" && input is ComboBox court)
            {
                var browse = new Button { Content = "Browse court directory", HorizontalAlignment = HorizontalAlignment.Left };
                browse.Click += (_, _) => BrowseCourts(court, activeCourts.Value);
                form.Children.Add(browse);
            }
        }
    }

    /// <summary>
    /// Opens a modal search list of active courts plus the embedded directory, sorted by label and
    /// not de-duplicated. Picking an entry writes its Value into the court combo's text.
    /// </summary>
    private void BrowseCourts(ComboBox court, IEnumerable<Dictionary<string, object?>> rows)
    {
        var entries = rows.Select(row => new Choice(Convert.ToString(row["name"]) ?? "", string.Join(" · ",
                new[] { "name", "bench", "district", "state", "category" }.Select(key => Convert.ToString(row.GetValueOrDefault(key)))
                    .Where(value => !string.IsNullOrWhiteSpace(value))))).Concat(OfficialCourts.Value)
            .OrderBy(entry => entry.Label, StringComparer.CurrentCultureIgnoreCase).ToArray();
        Window dialog = new()
        {
            Title="Browse court directory", Owner=this, Width=680, Height=440,
            WindowStartupLocation=WindowStartupLocation.CenterOwner
        };
        dialog.SetResourceReference(StyleProperty, typeof(Window));
        DockPanel panel=new() { Margin=new Thickness(18) };
        dialog.Content=panel;
        StackPanel header=new();
        DockPanel.SetDock(header,Dock.Top);
        panel.Children.Add(header);
        header.Children.Add(new TextBlock { Text="Search by court name, state, district, bench or category", TextWrapping=TextWrapping.Wrap });
        TextBox search=new();
        header.Children.Add(search);
        StackPanel actions=new() { Orientation=Orientation.Horizontal, HorizontalAlignment=HorizontalAlignment.Right };
        DockPanel.SetDock(actions,Dock.Bottom);
        panel.Children.Add(actions);
        Button useCourt=new() { Content="Use selected court", IsDefault=true, IsEnabled=false };
        actions.Children.Add(useCourt);
        actions.Children.Add(new Button { Content="Cancel", IsCancel=true });
        ListBox list=new() { DisplayMemberPath="Label", ItemsSource=entries };
        panel.Children.Add(list);
        search.TextChanged += (_, _) =>
        {
            // Each space-separated word must appear somewhere in the label, in any order. For
            // example, "high delhi" matches a label containing both words, and an empty search
            // shows every entry.
            var words=search.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            list.ItemsSource=entries.Where(entry => words.All(word =>
                entry.Label.Contains(word, StringComparison.CurrentCultureIgnoreCase)));
        };
        // "Use selected court" stays disabled until an entry is selected.
        list.SelectionChanged += (_, _) => useCourt.IsEnabled=list.SelectedItem is Choice;
        useCourt.Click += (_, _) =>
        {
            if (list.SelectedItem is not Choice selected) return;
            court.Text=selected.Value;
            dialog.DialogResult=true;
        };
        dialog.Loaded += (_, _) => search.Focus();
        dialog.ShowDialog();
    }

    /// <summary>
    /// Builds display text for reference choices. Invoice amounts are stored in hundredths and
    /// shown with two decimals; unlisted modules show only the id.
    /// </summary>
    public static string Label(string module, Dictionary<string, object?> row) => module switch
    {
        "clients" => $"#{row["id"]} · {row["name"]}",
        "cases" => $"#{row["id"]} · {row["number"]} · {row["title"]}",
        "invoices" => $"{row["number"]} · INR {Convert.ToDecimal(row["amount"])/100m:0.00}",
        "inquiries" => $"#{row["id"]} · {row["name"]}",
        "courts" => $"{row["name"]}",
        _ => $"#{row["id"]}"
    };

    /// <summary>
    /// Loaded on the first browse and shared by all dialogs. Each line is tab-separated as court,
    /// city, state, district and level. The Value adds the district for a High Court, the city for
    /// other levels, and nothing for the Supreme Court. For example, court "X" in city "Y" at
    /// district level becomes "X (Y)". The label joins the non-empty columns and omits state when
    /// it repeats the court name.
    /// </summary>
    private static readonly Lazy<Choice[]> OfficialCourts = new(() =>
    {
        using var stream = (typeof(RecordDialog).Assembly.GetManifestResourceStream("IndianCourtDirectory.tsv")
            ?? throw new InvalidOperationException("The Indian court directory is missing from this build."));
        using var reader = new StreamReader(stream);
        List<Choice> entries = [];
        while (reader.ReadLine() is { } row)
        {
            var fields = row.Split('\t');
            var court = fields[0];
            var city = fields[1];
            var state = fields[2];
            var district = fields[3];
            var level = fields[4];
            var branch = level == "High Court" ? $"{court} ({district})" : level == "Supreme Court" ? court : $"{court} ({city})";
            var extra = string.Join(" · ", new[] { court, city, state == court ? "" : state, district, level }
                .Where(value => value.Length > 0));
            entries.Add(new Choice(branch, extra));
        }
        return entries.ToArray();
    });
}

/// <summary>
/// A combo box entry: Value is what is stored, Label what the user sees.
/// </summary>
public sealed record Choice(string Value, string Label);
