/*
 * Defines the fixed catalog of record modules and their field lists, with a lookup by key. Adds
 * extension methods on IDeskService that write a verified encrypted backup and restore from one,
 * passing through plaintext temporary files that are removed afterwards. FirmProfile.Validated
 * trims and range-checks every profile field and returns a normalized copy. GoogleOwner is a plain
 * data record.
 */
namespace LegalDesk.Core;

/// <summary>
/// OwnerOnly defaults to false; in the catalog below only the employees module passes true.
/// </summary>
public sealed record Module(string Key, string Title, Field[] Fields, bool OwnerOnly = false);

public static class Catalog
{
    /// <summary>
    /// Keys are compared ordinally and case-sensitively, so "Cases" is rejected with
    /// ArgumentException; SingleOrDefault would instead throw InvalidOperationException if two
    /// modules ever shared a key.
    /// </summary>
    public static Module Get(string key) => Modules.SingleOrDefault(m => m.Key == key) ?? throw new ArgumentException("Unknown module.");


    /// <summary>
    /// Each of these eight names is also a field key of the cases module, in the same relative
    /// order.
    /// </summary>
    internal static readonly string[] CaseIntakeColumns = ["logged_at", "received_date", "cnr", "official_case_type", "court_registration_number", "court_registration_year", "filed_date", "party_details"];
    /// <summary>
    /// Where a field is a "reference", the string that follows it names another module's key, such
    /// as "clients" for cases.client_id, so referenced keys must stay in step with this list.
    /// </summary>
    public static readonly Module[] Modules =
    [
        new("clients", "Clients", [new("name", "Client name", true), new("phone", "Phone"), new("email", "Email"), new("address", "Address"), new("notes", "Notes", false, "multiline")]),
        new("cases", "Cases", [new("number", "Case reference", true), new("title", "Case title", true), new("client_id", "Client", true, "reference", null, "clients"), new("court", "Court"), new("case_category", "Case category"), new("logged_at", "Date logged", false, "timestamp"), new("received_date", "Date received", false, "date"), new("cnr", "CNR"), new("official_case_type", "Official case type"), new("court_registration_number", "Registration number"), new("court_registration_year", "Registration year"), new("filed_date", "Date filed", false, "date"), new("party_details", "Party details", false, "multiline"), new("police_station", "Police station / thana"), new("liu", "LIU officer / unit"), new("legal_sections", "Act and sections (Dhara)", false, "multiline"), new("advocate", "Advocate"), new("status", "Status", true, "choice", ["Open", "In progress", "Closed", "Archived"]), new("notes", "Case notes", false, "multiline"), new("general_note", "General Note", false, "multiline")]),
        new("hearings", "Hearings", [new("case_id", "Case", true, "reference", null, "cases"), new("date", "Hearing date", true, "date"), new("time", "Time (HH:mm)"), new("purpose", "Purpose", true), new("outcome", "Outcome / next action", false, "multiline")]),
        new("tasks", "Tasks", [new("title", "Task", true), new("case_id", "Case", false, "reference", null, "cases"), new("due_date", "Due date", true, "date"), new("assigned_to", "Assigned to"), new("status", "Status", true, "choice", ["Pending", "In progress", "Done"]), new("notes", "Notes", false, "multiline")]),
        new("invoices", "Invoices", [new("number", "Invoice number", true), new("case_id", "Case", true, "reference", null, "cases"), new("date", "Invoice date", true, "date"), new("due_date", "Due date", true, "date"), new("description", "Fee description", true), new("amount", "Amount (INR)", true, "money")]),
        new("payments", "Payments", [new("invoice_id", "Invoice", true, "reference", null, "invoices"), new("date", "Payment date", true, "date"), new("amount", "Amount received (INR)", true, "money"), new("method", "Method", true, "choice", ["Cash", "Bank transfer", "Cheque", "UPI", "Other"]), new("reference", "Receipt / transaction reference", true)]),
        new("expenses", "Expenses", [new("case_id", "Case", false, "reference", null, "cases"), new("date", "Expense date", true, "date"), new("description", "Description", true), new("amount", "Amount (INR)", true, "money"), new("reference", "Voucher reference")]),
        new("courts", "Courts", [new("name", "Court name", true), new("category", "Category", true, "choice", ["Supreme Court", "High Court", "District Court", "Tribunal", "Other"]), new("state", "State"), new("district", "District"), new("bench", "Bench"), new("jurisdiction", "Jurisdiction"), new("status", "Status", true, "choice", ["Active", "Archived"])]),
        new("employees", "Employees", [new("name", "Employee name", true), new("email", "Email"), new("phone", "Phone"), new("designation", "Designation"), new("appointment_date", "Appointment date", false, "date"), new("end_date", "End date", false, "date"), new("status", "Status", true, "choice", ["Active", "On leave", "Inactive"])], true),
        new("inquiries", "Inquiries", [new("name", "Prospective client", true), new("organization", "Organization"), new("email", "Email"), new("phone", "Phone"), new("address", "Address"), new("source", "Inquiry source"), new("practice_area", "Practice area"), new("summary", "Inquiry summary", true, "multiline"), new("priority", "Priority", true, "choice", ["Medium", "Low", "High", "Critical"]), new("status", "Status", true, "choice", ["New", "Contacted", "Consultation scheduled", "Consulted", "Closed", "Lost"])]),
        new("consultations", "Consultations", [new("inquiry_id", "Inquiry", true, "reference", null, "inquiries"), new("date", "Consultation date", true, "date"), new("time", "Time (HH:mm)", true), new("assigned_to", "Assigned to"), new("purpose", "Purpose", true), new("status", "Status", true, "choice", ["Scheduled", "Completed", "Cancelled", "No show"]), new("notes", "Notes", false, "multiline"), new("outcome", "Outcome", false, "multiline")])
    ];
}
public static class EncryptedManualBackup
{
    /// <summary>
    /// Takes a snapshot, encrypts it, then decrypts it again and compares hashes before anything
    /// reaches the destination. The destination therefore receives only an archive shown to open
    /// with this recovery key.
    /// </summary>
    public static void BackupEncrypted(this IDeskService store, string destination, string recoveryKey)
    {
        // Checked first so no work is done for a name already in use; the final Move without
        // overwrite still rejects a file created in the meantime.
        if (File.Exists(destination)) throw new IOException("Choose a new backup filename.");
        // A fresh GUID-named folder keeps concurrent backups from sharing snapshot files, and the
        // outer finally deletes it recursively, plaintext snapshot included.
        var dir = Path.Combine(Path.GetTempPath(), "LegalDesk-manual-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var plain = Path.Combine(dir, "snapshot.zip"); var encrypted = Path.Combine(dir, "snapshot.ngldb"); var check = Path.Combine(dir, "check.zip");
            // The order matters: the round trip proves the key reproduces the snapshot before the
            // encrypted file is copied out.
            store.Backup(plain); BackupEncryption.Encrypt(plain, encrypted, recoveryKey); BackupEncryption.Decrypt(encrypted, check, recoveryKey);
            // These using declarations end with the try block, so both streams are closed before
            // the finally deletes the folder holding them.
            using var a = File.OpenRead(plain); using var b = File.OpenRead(check);
            // Hashing each whole file and comparing the digests detects any byte difference
            // between the original snapshot and the decrypted copy.
            if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Security.Cryptography.SHA256.HashData(a), System.Security.Cryptography.SHA256.HashData(b))) throw new InvalidDataException("Encrypted backup verification failed.");
            // The partial file sits beside the destination, so the Move is a rename within one
            // folder and the destination never appears half written.
            var temporary = destination + ".partial-" + Guid.NewGuid().ToString("N");
            // If the copy or the move throws, the finally removes the leftover partial file; after
            // a successful move it no longer exists.
            try { File.Copy(encrypted, temporary, false); File.Move(temporary, destination, false); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        finally { Directory.Delete(dir, true); }
    }
    /// <summary>
    /// Decryption happens first, so a wrong key or damaged archive throws before store.Restore
    /// runs; the plaintext zip is deleted whether restore succeeds or fails.
    /// </summary>
    public static void RestoreEncrypted(this IDeskService store, string archive, string recoveryKey)
    {
        var plain = Path.Combine(Path.GetTempPath(), "LegalDesk-manual-restore-" + Guid.NewGuid().ToString("N") + ".zip");
        try { BackupEncryption.Decrypt(archive, plain, recoveryKey); store.Restore(plain); }
        finally { if (File.Exists(plain)) File.Delete(plain); }
    }
}

public sealed record FirmProfile(
    string Name, string ContactName, string Email, string Phone,
    string Address, string City, string State, string PostalCode,
    string CountryCode, string[] PracticeAreas,
    string RegistrationNumber = "", string Website = "")
{
    /// <summary>
    /// Checks run in a fixed order (email, PIN, country, practice areas, website, then the
    /// remaining text fields) and the first failure throws ArgumentException; on success a new
    /// record is returned holding the trimmed values.
    /// </summary>
    public FirmProfile Validated()
    {
        var email = Text(Email, "Email", 3, 254).ToLowerInvariant();
        if (!System.Net.Mail.MailAddress.TryCreate(email, out var parsed) || parsed.Address != email)
            throw new ArgumentException("Enter a valid firm email address.");

        // Length is checked first: "56001" fails with the generic length message, while "56001A"
        // passes length and is rejected by the digit pattern.
        var postal = Text(PostalCode, "PIN code", 6, 6);
        if (!System.Text.RegularExpressions.Regex.IsMatch(postal, "^[0-9]{6}$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant))
        {
            throw new ArgumentException("PIN code must contain six digits.");
        }

        // CountryCode is not trimmed or case-folded, so only the exact value "IN" passes.
        if (CountryCode != "IN")
            throw new ArgumentException("This release supports India registrations.");

        // A null list becomes empty and then fails the count check. Duplicates are removed
        // ignoring case after trimming, so ["Tax", " tax"] counts as one area.
        var areas = (PracticeAreas ?? []).Select(p => Text(p, "Practice area", 2, 80))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (areas.Length is < 1 or > 30)
            throw new ArgumentException("Choose between 1 and 30 practice areas.");

        // A minimum of zero lets the website be null or blank, which is stored as an empty string.
        var website = Text(Website, "Website", 0, 300);
        if (website.Length > 0 && (!Uri.TryCreate(website, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("https" or "http")))
        {
            throw new ArgumentException("Website must be an http:// or https:// address.");
        }

        return this with
        {
            Name = Text(Name, "Firm name", 2, 160),
            ContactName = Text(ContactName, "Contact name", 2, 100),
            Email = email,
            Phone = Text(Phone, "Phone", 7, 30),
            Address = Text(Address, "Address", 5, 500),
            City = Text(City, "City", 2, 100),
            State = Text(State, "State", 2, 100),
            PostalCode = postal,
            PracticeAreas = areas,
            RegistrationNumber = Text(RegistrationNumber, "Registration number", 0, 100),
            Website = website
        };
    }

    /// <summary>
    /// Shared by every field check: null becomes "", surrounding whitespace is trimmed, and the
    /// length bounds are inclusive.
    /// </summary>
    internal static string Text(string? value, string label, int min, int max)
    {
        var result = (value ?? "").Trim();
        if (result.Length < min || result.Length > max)
            throw new ArgumentException($"{label} must contain {min}–{max} characters.");
        return result;
    }
}
/// <summary>
/// Carries a subject, an email and a name exactly as given; nothing in this record validates them.
/// </summary>
public sealed record GoogleOwner(string Subject, string Email, string Name);
