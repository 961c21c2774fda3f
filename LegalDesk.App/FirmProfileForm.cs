/*
 * Builds the firm profile form from labelled boxes. Each field is registered under a FirmProfile
 * property name in paired read and write maps. Value, Draft and RestoreDraft all work only through
 * those maps, so a new field needs a single Text or Suggest call with its nameof key.
 * SetVerifiedOwner fixes the email to the verified account and makes it read-only. From then on
 * RestoreDraft leaves the email alone.
 */
using System.Windows;
using System.Windows.Controls;
using LegalDesk.Core;

namespace LegalDesk.App;

/// <summary>
/// The firm's registration profile. Its callers validate the value (FirmProfile.Validated) when
/// they save or register it; the country is India in this release.
/// </summary>
public sealed class FirmProfileForm : StackPanel
{
    /// <summary>
    /// Keyed by nameof(FirmProfile.X). Value indexes read by those keys directly, so a field left
    /// unregistered makes Value throw KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, Func<string>> read = [];
    private readonly Dictionary<string, Action<string>> write = [];
    /// <summary>
    /// Kept as fields because SetVerifiedOwner changes these two boxes after construction.
    /// </summary>
    private readonly TextBox email;
    private readonly TextBox contact;

    public FirmProfileForm(FirmProfile? existing = null)
    {
        // Adds a label and a box, then registers closures over the box. A second call with the
        // same key would replace the first field in both maps.
        TextBox Text(string key, string label, string value, bool multiline = false)
        {
            Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold });
            var box = new TextBox { Text = value, AcceptsReturn = multiline, TextWrapping = TextWrapping.Wrap, MinHeight = multiline ? 60 : 0 };
            Children.Add(box);
            read[key] = () => box.Text; write[key] = text => box.Text = text;
            return box;
        }
        // An editable combo, so a state or city missing from the suggestions can still be typed.
        // read and write use Text, not the selected item.
        ComboBox Suggest(string key, string label, string value, IEnumerable<string> options)
        {
            Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold });
            var combo = new ComboBox { IsEditable = true, IsTextSearchEnabled = true, ItemsSource = options, Text = value };
            Children.Add(combo);
            read[key] = () => combo.Text; write[key] = text => combo.Text = text;
            return combo;
        }
        Text(nameof(FirmProfile.Name), "Firm name", existing?.Name ?? "");
        contact = Text(nameof(FirmProfile.ContactName), "Contact name", existing?.ContactName ?? "");
        email = Text(nameof(FirmProfile.Email), "Firm email", existing?.Email ?? "");
        Text(nameof(FirmProfile.Phone), "Phone", existing?.Phone ?? "");
        Text(nameof(FirmProfile.Address), "Address", existing?.Address ?? "", multiline: true);
        var state = Suggest(nameof(FirmProfile.State), "State / union territory", existing?.State ?? "", LocationSuggestions.States);
        var city = Suggest(nameof(FirmProfile.City), "City", existing?.City ?? "", LocationSuggestions.ForState(existing?.State ?? ""));
        // The city list follows the chosen or typed state.
        void Cities() => city.ItemsSource = LocationSuggestions.ForState(state.Text);
        // Deferred through the dispatcher so Cities runs after the selection change finishes, when
        // the state's Text holds the newly chosen item.
        state.SelectionChanged += (_, _) => Dispatcher.BeginInvoke(Cities);
        // Covers a state typed by hand without picking an item, which raises no SelectionChanged.
        state.LostFocus += (_, _) => Cities();
        Text(nameof(FirmProfile.PostalCode), "PIN code", existing?.PostalCode ?? "");
        // Shown joined with ", ". Value splits the text again, so the areas survive a save
        // unchanged.
        Text(nameof(FirmProfile.PracticeAreas), "Practice areas (comma-separated)", string.Join(", ", existing?.PracticeAreas ?? []));
        Text(nameof(FirmProfile.RegistrationNumber), "Registration number (optional)", existing?.RegistrationNumber ?? "");
        Text(nameof(FirmProfile.Website), "Website (optional)", existing?.Website ?? "");
        Children.Add(new TextBlock { Text = "Country: India", Margin = new Thickness(0, 4, 0, 8) });
    }

    /// <summary>
    /// The verified Google account is the firm's communication address, so the email is fixed to
    /// it; an empty contact name takes the account's name.
    /// </summary>
    public void SetVerifiedOwner(GoogleOwner owner)
    {
        email.Text = owner.Email;
        email.IsReadOnly = true;
        // A contact name made only of spaces counts as empty and is replaced.
        if (contact.Text.Trim().Length == 0) contact.Text = owner.Name;
    }

    /// <summary>
    /// Keyed by FirmProfile's property names. A verified email is kept over the draft's.
    /// </summary>
    public Dictionary<string, string> Draft() => read.ToDictionary(pair => pair.Key, pair => pair.Value());
    /// <summary>
    /// Keys that no field registered are ignored, and a null value restores as an empty box.
    /// </summary>
    public void RestoreDraft(IReadOnlyDictionary<string, string> draft)
    {
        foreach (var (key, value) in draft)
            if (write.TryGetValue(key, out var set) && !(key == nameof(FirmProfile.Email) && email.IsReadOnly)) set(value ?? "");
    }

    /// <summary>
    /// The country is always "IN". Practice areas split on commas, newlines and semicolons, with
    /// entries trimmed and empties dropped: "Civil, ;Tax\nFamily" gives Civil, Tax and Family. The
    /// other fields go in exactly as typed.
    /// </summary>
    public FirmProfile Value => new(read[nameof(FirmProfile.Name)](), read[nameof(FirmProfile.ContactName)](), read[nameof(FirmProfile.Email)](),
        read[nameof(FirmProfile.Phone)](), read[nameof(FirmProfile.Address)](), read[nameof(FirmProfile.City)](), read[nameof(FirmProfile.State)](),
        read[nameof(FirmProfile.PostalCode)](), "IN",
        read[nameof(FirmProfile.PracticeAreas)]().Split([',', '\n', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
        read[nameof(FirmProfile.RegistrationNumber)](), read[nameof(FirmProfile.Website)]());
}
