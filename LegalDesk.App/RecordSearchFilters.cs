/*
 * Wraps a DataGrid with a free-text search box, up to three category/value filter pairs and a
 * date-range filter in a popup, and shows the result 250 rows per page. Every input change ends in
 * ApplyFilters. It rebuilds MatchingRows from the full row list, recomputes each value dropdown's
 * choices, applies the current column sort and renders the first page into the grid. Column header
 * clicks are intercepted so that sorting covers all matching rows and not only the visible page.
 * Typing in the search box is debounced, and the shared updating flag keeps programmatic dropdown
 * changes from re-entering ApplyFilters.
 */
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LegalDesk.App;

/// <summary>Optional search/filter controls for a single bound DataGrid.</summary>
internal sealed class RecordSearchFilters : StackPanel
{
    /// <summary>
    /// Rows per grid page; RenderPage uses it for slicing, clamping and the page count.
    /// </summary>
    internal const int PageSize = 250;
    /// <summary>
    /// rows is the full set and is only read here. When gridItem is given, it turns each row
    /// dictionary into the object the grid shows; otherwise the dictionaries themselves are shown.
    /// </summary>
    internal RecordSearchFilters(DataGrid grid, List<Dictionary<string, object?>> rows, Func<Dictionary<string, object?>, object>? gridItem = null)
    {
        this.grid = grid;
        this.gridItem = gridItem;
        this.rows = rows;
        Margin = new Thickness(0, 8, 0, 12);
        // Filterable and searchable keys come from the grid's columns. An indexer binding such as
        // "[name]" yields the key name, other bindings keep their path, and unbound columns fall
        // back to SortMemberPath. Columns that yield no key are dropped.
        categories = grid.Columns
            .Select(column =>
            {
                var path = (column as DataGridBoundColumn)?.Binding is Binding binding ? binding.Path.Path : null;
                var key = path is not null && path.StartsWith('[') && path.EndsWith(']') ? path[1..^1] : path ?? column.SortMemberPath;
                return new Category(key, Convert.ToString(column.Header) ?? key);
            })
            .Where(category => !string.IsNullOrEmpty(category.Key))
            .ToArray();
        var header = new DockPanel();
        Children.Add(header);
        count = new TextBlock { Margin = new Thickness(12, 8, 0, 0) };
        DockPanel.SetDock(count, Dock.Right);
        header.Children.Add(count);
        filterButton = new Button { Content = "Category filters" };
        DockPanel.SetDock(filterButton, Dock.Right);
        header.Children.Add(filterButton);
        search = new TextBox { ToolTip = "Search any displayed field", MaxLength = 500 };
        AutomationProperties.SetName(search, "Search records");
        header.Children.Add(search);
        var filterPanel = new WrapPanel();
        popup = new Popup
        {
            PlacementTarget = filterButton,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            Child = new Border
            {
                Background = Brushes.White,
                BorderBrush = Brushes.SlateGray,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8),
                MaxWidth = 570,
                Child = filterPanel
            }
        };
        Children.Add(popup);
        filterButton.Click += (_, _) => popup.IsOpen = !popup.IsOpen;
        // While the popup is open, a press on the button only light-dismisses it; otherwise the
        // same click would toggle it open again and the button could never close it.
        popup.Opened += (_, _) => filterButton.IsHitTestVisible = false;
        popup.Closed += (_, _) => filterButton.IsHitTestVisible = true;
        // Escape inside the popup closes it, returns focus to the button and is marked handled so
        // it goes no further.
        popup.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            popup.IsOpen = false;
            filterButton.Focus();
            e.Handled = true;
        };
        filters = [];
        // Only columns whose key is in this fixed list are offered as date fields. If none match,
        // the date row is never added to the popup.
        var dateCategories = categories.Where(category => category.Key is "date" or "due_date" or "end_date" or "logged_at" or "CreatedAt"
            or "received_date" or "filed_date" or "appointment_date" or "created" or "at").ToArray();
        dateField = new ComboBox { Width = 155, DisplayMemberPath = nameof(Category.Label), ItemsSource = dateCategories, SelectedIndex = 0 };
        from = new DatePicker { Width = 125 };
        to = new DatePicker { Width = 125 };
        dateError = new TextBlock { Foreground = Brushes.Firebrick }; AutomationProperties.SetName(dateField, "Date field");
        AutomationProperties.SetName(from, "Date from");
        AutomationProperties.SetName(to, "Date to");
        pager = new WrapPanel();
        previous = new Button { Content = "Previous page" };
        next = new Button { Content = "Next page" };
        pageLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8) };
        pager.Children.Add(previous);
        pager.Children.Add(pageLabel);
        pager.Children.Add(next);
        Children.Add(pager);
        // Replaces the grid's own sort. The key is read from the clicked column's binding,
        // brackets stripped as for categories. A column that is already ascending flips to
        // descending, and any other state sorts ascending. Marking the event handled stops the
        // DataGrid from sorting only the current page's items. The whole match list is sorted
        // instead, and paging restarts at the first page.
        sorting = (_, e) =>
        {
            if ((e.Column as DataGridBoundColumn)?.Binding is not Binding binding) return;
            var path = binding.Path.Path;
            sortKey = path.StartsWith('[') && path.EndsWith(']') ? path[1..^1] : path;
            descending = e.Column.SortDirection == ListSortDirection.Ascending;
            foreach (var column in grid.Columns) column.SortDirection = null;
            e.Column.SortDirection = descending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            e.Handled = true;
            SortMatches(); page = 0; RenderPage();
        };
        // The flag keeps the handler attached exactly once. The constructor attaches it, so the
        // first Loaded does not add it again, and after an Unloaded detach a later Loaded
        // reattaches it.
        sortingAttached = true;
        grid.Sorting += sorting;
        Unloaded += (_, _) => { grid.Sorting -= sorting; sortingAttached = false; };
        Loaded += (_, _) => { if (!sortingAttached) { grid.Sorting += sorting; sortingAttached = true; } };
        previous.Click += (_, _) => { page--; RenderPage(); };
        next.Click += (_, _) => { page++; RenderPage(); };
        // One category/value pair per popup row, capped at three and at the number of categories.
        for (var i = 1; i <= Math.Min(3, categories.Length); i++)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 8, 0) };
            // Index 0 is a placeholder category with an empty key, which never yields value
            // choices.
            var category = new ComboBox { Width = 122, DisplayMemberPath = nameof(Category.Label), SelectedIndex = 0, ItemsSource = categories.Prepend(new Category("", $"Category {i}")).ToArray() };
            var value = new ComboBox { Width = 136, DisplayMemberPath = nameof(Option.Label), IsEnabled = false, ItemsPanel = new ItemsPanelTemplate(new(typeof(VirtualizingStackPanel))) };
            VirtualizingPanel.SetIsVirtualizing(value, true);
            VirtualizingPanel.SetVirtualizationMode(value, VirtualizationMode.Recycling);
            ScrollViewer.SetCanContentScroll(value, true);
            AutomationProperties.SetName(category, $"Filter {i} category"); AutomationProperties.SetName(value, $"Filter {i} value");
            filters.Add((category, value));
            row.Children.Add(category);
            row.Children.Add(value);
            filterPanel.Children.Add(row);
            // The value is reset to "All values" under the updating flag. This keeps the old
            // value, which belonged to the previous category, from being applied before
            // ApplyFilters runs once with the new category.
            category.SelectionChanged += (_, _) => { updating = true; value.SelectedIndex = 0; updating = false; ApplyFilters(); };
            value.ItemsSource = new[] { new Option("All values", null) };
            value.SelectedIndex = 0;
            // All value dropdowns share this one handler instance.
            value.SelectionChanged += valueChanged ??= (_, _) => ApplyFilters();
        }
        if (dateCategories.Length > 0)
        {
            var dateRow = new WrapPanel { Width = 510 };
            dateRow.Children.Add(dateField);
            dateRow.Children.Add(new TextBlock { Text = "From", VerticalAlignment = VerticalAlignment.Center });
            dateRow.Children.Add(from);
            dateRow.Children.Add(new TextBlock { Text = "To", VerticalAlignment = VerticalAlignment.Center });
            dateRow.Children.Add(to);
            dateRow.Children.Add(dateError);
            filterPanel.Children.Add(dateRow);
            dateField.SelectionChanged += (_, _) => ApplyFilters();
            // Setting ThrowException to false stops the picker from throwing on unparseable text.
            // The message stays until ApplyFilters sets dateError again.
            from.DateValidationError += (_, e) => { e.ThrowException = false; IsValid = false; dateError.Text = "Enter a valid From date."; };
            to.DateValidationError += (_, e) => { e.ThrowException = false; IsValid = false; dateError.Text = "Enter a valid To date."; };
            from.SelectedDateChanged += (_, _) => ApplyFilters();
            to.SelectedDateChanged += (_, _) => ApplyFilters();
        }
        // Each reset raises its control's own change event, so filters are reapplied as they are
        // cleared. The search reset goes through the debounce timer.
        var clear = new Button { Content = "Clear filters" };
        clear.Click += (_, _) =>
        {
            search.Clear();
            from.SelectedDate = null;
            to.SelectedDate = null;
            foreach (var filter in filters)
                filter.Category.SelectedIndex = 0;
        };
        filterPanel.Children.Add(clear);
        var done = new Button { Content = "Done" };
        done.Click += (_, _) => { popup.IsOpen = false; filterButton.Focus(); };
        filterPanel.Children.Add(done);
        // With no filter rows, the default tuple's null Category means nothing is focused.
        popup.Opened += (_, _) => filters.FirstOrDefault().Category?.Focus();
        // Each keystroke restarts the 250 ms timer, so the search runs once typing pauses.
        // CommitFilters drops a pending tick and applies at once, and unloading stops the timer.
        debounce = new() { Interval = TimeSpan.FromMilliseconds(250) };
        debounce.Tick += (_, _) => { debounce.Stop(); ApplyFilters(); };
        search.TextChanged += (_, _) => { debounce.Stop(); debounce.Start(); };
        commit = () => { debounce.Stop(); ApplyFilters(); };
        Unloaded += (_, _) => debounce.Stop();
        // The first run fills MatchingRows, replaces the grid's ItemsSource with page one and sets
        // the count text.
        ApplyFilters();
    }
    private readonly DataGrid grid;
    private readonly Func<Dictionary<string, object?>, object>? gridItem;
    private readonly List<Dictionary<string, object?>> rows;
    private readonly Popup popup;
    private readonly Button filterButton;
    private string? sortKey;
    private bool descending;
    private int page;
    private readonly WrapPanel pager;
    private readonly Button previous, next;
    private readonly TextBlock pageLabel;
    private readonly DataGridSortingEventHandler sorting;
    private bool sortingAttached;
    /// <summary>
    /// Holds the full filtered and sorted result, not just the current page. It keeps its previous
    /// content whenever ApplyFilters rejects the dates.
    /// </summary>
    internal IReadOnlyList<Dictionary<string, object?>> MatchingRows { get; private set; } = Array.Empty<Dictionary<string, object?>>();
    /// <summary>
    /// Becomes false after a date parse error or when From is later than To. Only ApplyFilters sets
    /// it back to true, once both date texts parse and the range is in order.
    /// </summary>
    internal bool IsValid { get; private set; } = true;
    private bool updating;
    private readonly DatePicker from, to;
    private readonly TextBlock dateError;
    private readonly TextBlock count;
    private readonly TextBox search;
    private readonly List<(ComboBox Category, ComboBox Value)> filters;
    private readonly Category[] categories;
    private readonly ComboBox dateField;
    private readonly DispatcherTimer debounce;
    private readonly Action commit;
    internal void CommitFilters() => commit();
    private readonly SelectionChangedEventHandler? valueChanged;

    private void SortMatches()
    {
        // With no column sort chosen yet, rows keep their filtered order.
        if (sortKey is null) return;
        // Preserve each source value's natural category: numeric/date cells compare
        // as typed values, date text in the formats the date filter reads compares as dates,
        // and only mixed non-comparable cells fall back to text.
        var comparer = Comparer<object?>.Create((left, right) =>
            DateOnly.TryParseExact(Convert.ToString(left), ["dd-MM-yyyy", "yyyy-MM-dd"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var leftDay)
            && DateOnly.TryParseExact(Convert.ToString(right), ["dd-MM-yyyy", "yyyy-MM-dd"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var rightDay) ? leftDay.CompareTo(rightDay)
            : left is IComparable comparable && right?.GetType() == left.GetType() ? comparable.CompareTo(right)
            : StringComparer.CurrentCultureIgnoreCase.Compare(Convert.ToString(left), Convert.ToString(right)));
        // Example: "05-03-2024" and "2024-01-10" both parse, so ascending order puts 10 January
        // before 5 March. An int 9 and a long 10 differ in type and compare as text, which puts
        // "10" before "9". OrderBy is stable, so ties keep their filtered order.
        MatchingRows = (descending
            ? MatchingRows.OrderByDescending(row => row.GetValueOrDefault(sortKey), comparer)
            : MatchingRows.OrderBy(row => row.GetValueOrDefault(sortKey), comparer)).ToList();
    }

    /// <summary>Renders the current page of matching rows into the grid and updates the pager.</summary>
    private void RenderPage()
    {
        // Clamps page to the last existing page. With 500 matches, 499 / 250 = 1, so only pages 0
        // and 1 exist; with no matches the bound is 0.
        page = Math.Clamp(page, 0, Math.Max(0, (MatchingRows.Count - 1) / PageSize));
        var selected = grid.SelectedItem;
        var paged = MatchingRows.Skip(page * PageSize).Take(PageSize);
        var display = gridItem is null ? paged.Cast<object>().ToList() : paged.Select(gridItem).ToList();
        grid.ItemsSource = display;
        // The previous selection is restored only when an equal item is on the newly rendered
        // page.
        if (selected is not null && display.Contains(selected)) grid.SelectedItem = selected;
        pager.Visibility = MatchingRows.Count > PageSize ? Visibility.Visible : Visibility.Collapsed;
        // Example: 501 matches make 3 pages, and (501 + 249) / 250 = 3 in the label. On page index
        // 2, Next is disabled because 3 * 250 is not below 501. Zero matches still show "Page 1 of
        // 1".
        previous.IsEnabled = page > 0; next.IsEnabled = (page + 1) * PageSize < MatchingRows.Count;
        pageLabel.Text = $"Page {page + 1} of {Math.Max(1, (MatchingRows.Count + PageSize - 1) / PageSize)}";
    }

    /// <summary>
    /// Cell text used for search, filtering and choices. It is trimmed, and empty for a missing key
    /// or a null value.
    /// </summary>
    private static string Value(Dictionary<string, object?> row, string key) => Convert.ToString(row.GetValueOrDefault(key))?.Trim() ?? "";
    private sealed record Category(string Key, string Label);
    private sealed record Option(string Label, string? Value);

    private void ApplyFilters()
    {
        // Skips runs triggered by dropdown changes that this method or the category handler make
        // themselves.
        if (updating) return;
        // A malformed date must not silently clear either the date or other filters.
        if ((!string.IsNullOrWhiteSpace(from.Text) && !DateTime.TryParse(from.Text, CultureInfo.CurrentCulture, DateTimeStyles.None, out _)) ||
            (!string.IsNullOrWhiteSpace(to.Text) && !DateTime.TryParse(to.Text, CultureInfo.CurrentCulture, DateTimeStyles.None, out _)))
        {
            IsValid = false;
            dateError.Text = "Enter a valid From and To date before filtering or exporting.";
            // Returning here leaves MatchingRows, the grid and the dropdown choices as they were.
            count.Text = "Invalid date — previous results retained";
            return;
        }

        var query = search.Text.Trim();
        // Snapshot of each filter row. A null selectedValue means "All values", and that row is
        // ignored when matching.
        var active = filters.Select(filter => (category: filter.Category.SelectedItem as Category, selectedValue: (filter.Value.SelectedItem as Option)?.Value)).ToArray();

        // An empty query reuses the rows list itself. Otherwise a row is kept when the trimmed
        // text of any category column contains the query, ignoring case.
        var filteredRows = query.Length == 0 ? rows : rows.Where(row => categories.Any(category => Value(row, category.Key).Contains(query, StringComparison.OrdinalIgnoreCase))).ToList();
        // A row passes when, for every filter with a chosen value, its trimmed cell equals that
        // value, ignoring case. except skips one filter index so that filter's own choices can be
        // computed.
        bool RowMatches(Dictionary<string, object?> row, int? except = null)
        {
            for (var index = 0; index < active.Length; index++)
            {
                var (category, selectedValue) = active[index];
                if (index == except || category is null || selectedValue is null) continue;
                if (!string.Equals(Value(row, category.Key), selectedValue, StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        var reversed = from.SelectedDate is DateTime fromDate && to.SelectedDate is DateTime toDate && fromDate > toDate;
        IsValid = !reversed;
        dateError.Text = reversed ? "From must be on or before To. Correct the dates before exporting." : "";
        if (reversed)
        {
            count.Text = "Invalid date range — previous results retained";
            return;
        }
        // Date limits are tested against the column picked in dateField, and a blank side leaves
        // that end open.
        if ((from.SelectedDate is not null || to.SelectedDate is not null) && dateField.SelectedItem is Category dateCategory)
            filteredRows = filteredRows.Where(row => InDateRange(row.GetValueOrDefault(dateCategory.Key), from.SelectedDate, to.SelectedDate)).ToList();

        // Builds faceted choices. Dropdown i lists the distinct values of its column among rows
        // that pass the search, the date range and every other filter, but not filter i itself, so
        // the user can switch to a sibling value. For example, with filter 1 on Status = Open,
        // filter 2's Type list holds only types found on open rows. Status still lists every
        // status present among rows of the chosen type.
        updating = true;
        for (var i = 0; i < filters.Count; i++)
        {
            (var category, var selectedValue) = active[i];
            var values = filters[i].Value;
            var choices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (category?.Key is { Length: > 0 } categoryKey)
                foreach (var row in filteredRows)
                    if (RowMatches(row, i)) choices.Add(Value(row, categoryKey));
            var choiceList = choices.OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)
                                    .Select(value => new Option(value.Length == 0 ? "(Blank)" : value, value)).ToList();
            if (selectedValue is not null && !choices.Contains(selectedValue))
                // A selected value may no longer exist in the current result set.
                // Preserve it as its own selected choice.
                choiceList.Add(new Option(selectedValue.Length == 0 ? "(Blank)" : selectedValue, selectedValue));
            // "All values" has a null Value and is always first, so a null selectedValue matches
            // it in the lookup below.
            choiceList.Insert(0, new Option("All values", null));
            values.ItemsSource = choiceList;
            // The lookup cannot miss: selectedValue is either null, present among the choices
            // ignoring case, or appended above.
            values.SelectedItem = choiceList.First(choice => string.Equals(choice.Value, selectedValue, StringComparison.OrdinalIgnoreCase));
            // A dropdown that offers nothing but "All values" is disabled.
            values.IsEnabled = choiceList.Count > 1;
        }
        updating = false;
        // The final match applies all filters together, then the current sort, and shows page one.
        MatchingRows = filteredRows.Where(row => RowMatches(row)).ToList();
        SortMatches();
        page = 0;
        RenderPage();
        count.Text = $"{MatchingRows.Count} of {rows.Count} records";
        // The button label counts the chosen values plus one when either date bound is set.
        var activeCount = active.Count(filter => filter.selectedValue is not null);
        var dateFilter = from.SelectedDate is not null || to.SelectedDate is not null;
        var activeFilters = activeCount + (dateFilter ? 1 : 0);
        filterButton.Content = activeFilters == 0 ? "Category filters" : $"Category filters ({activeFilters})";
    }

    /// <summary>DatePicker.SelectedDate is DateTime; respect From/To bounds (blank side = open) and DataGrid row date values.</summary>
    internal static bool InDateRange(object? value, DateTime? from, DateTime? to)
    {
        // Inclusive boundaries are whole calendar days; a DateTimeOffset is reduced to its own date.
        DateOnly day;
        if (value is DateTimeOffset offset) day = DateOnly.FromDateTime(offset.Date);
        else
        {
            // Other values, DateTime included, are read as text. The two fixed day formats are
            // tried first, then the round-trip "O" format, then current-culture parsing. Text that
            // fits none of these leaves the row out of a date-filtered result.
            var text = Convert.ToString(value);
            if (!DateOnly.TryParseExact(text, ["dd-MM-yyyy", "yyyy-MM-dd"], CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
            {
                if (!DateTimeOffset.TryParseExact(text, "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out offset) &&
                    !DateTimeOffset.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out offset)) return false;
                day = DateOnly.FromDateTime(offset.Date);
            }
        }
        // Bounds lose their time of day, so To = 31 March 14:00 still admits a row dated 31 March.
        return (from is null || day >= DateOnly.FromDateTime(from.Value)) && (to is null || day <= DateOnly.FromDateTime(to.Value));
    }
}
