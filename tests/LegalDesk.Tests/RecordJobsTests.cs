/*
 * Exercises business rules of DeskStore on a licensed workspace: money records that lock once
 * posted, inquiries that must be open before consultations or conversion, dashboard figures and
 * reminders derived from saved rows, document import with an integrity check, and CSV export. Each
 * test builds records through Save with field dictionaries, so a broken rule surfaces as the
 * exception Save or a related store call throws, checked by its message.
 */
using Xunit;

namespace LegalDesk.Tests;

public sealed class MoneyAndIntakeTests
{
    /// <summary>
    /// A random six-hex-digit invoice number keeps repeated invoices from sharing a number.
    /// </summary>
    static Dictionary<string, string> Invoice(long caseId, string amount = "1000.00") => new Dictionary<string, string> { ["number"] = "INV-" + Guid.NewGuid().ToString("N")[..6], ["case_id"] = caseId.ToString(), ["date"] = "2026-06-01", ["due_date"] = "2026-06-30", ["description"] = "Fees", ["amount"] = amount };
    static Dictionary<string, string> Payment(long invoiceId, string amount) => new Dictionary<string, string> { ["invoice_id"] = invoiceId.ToString(), ["date"] = "2026-06-02", ["amount"] = amount, ["method"] = "UPI", ["reference"] = "UTR1" };

    [Fact]
    public void PaymentsInvoicesAndExpensesKeepTheFinancialRecord()
    {
        using var ws = new Workspace();
        var store = ws.Licensed();
        var caseId = store.Save("cases", null, Records.Case(store.Save("clients", null, Records.Client())));
        var invoice = store.Save("invoices", null, Invoice(caseId));
        Assert.Equal("Due date cannot precede invoice date.", Assert.Throws<ArgumentException>(() => store.Save("invoices", null, new Dictionary<string, string>(Invoice(caseId)) { ["due_date"] = "2026-05-01" })).Message);
        var payment = store.Save("payments", null, Payment(invoice, "600.00"));
        // Against a 1000.00 invoice, 600.00 is paid, leaving 400.00: 400.01 is refused and exactly
        // 400.00 is accepted.
        Assert.Equal("Payment exceeds the outstanding invoice balance.", Assert.Throws<ArgumentException>(() => store.Save("payments", null, Payment(invoice, "400.01"))).Message);
        store.Save("payments", null, Payment(invoice, "400.00"));
        // Once paid, the invoice is locked against edits, as are posted payments and expenses.
        Assert.Contains("invoice with payments cannot be edited", Assert.Throws<InvalidOperationException>(() => store.Save("invoices", invoice, Invoice(caseId, "2000.00"))).Message);
        Assert.Equal("Posted payments cannot be edited.", Assert.Throws<InvalidOperationException>(() => store.Save("payments", payment, Payment(invoice, "1.00"))).Message);
        // An empty case_id is accepted, so an expense needn't belong to a case.
        var expense = store.Save("expenses", null, new Dictionary<string, string> { ["case_id"] = "", ["date"] = "2026-06-03", ["description"] = "Court fee stamps", ["amount"] = "50" });
        Assert.Equal("Posted expenses cannot be edited.", Assert.Throws<InvalidOperationException>(() => store.Save("expenses", expense, new Dictionary<string, string> { ["date"] = "2026-06-03", ["description"] = "x", ["amount"] = "5" })).Message);
    }

    static Dictionary<string, string> Inquiry(string status = "New", string name = "Meera Iyer") => new Dictionary<string, string> { ["name"] = name, ["phone"] = "9876543210", ["summary"] = "Property dispute", ["priority"] = "High", ["status"] = status };

    [Fact]
    public void ClosedInquiriesRefuseConsultationsAndConversion()
    {
        using var ws = new Workspace();
        var store = ws.Licensed();
        // Closed from the start, the inquiry refuses both consultations and conversion.
        var inquiry = store.Save("inquiries", null, Inquiry("Closed"));
        Assert.Equal("Reopen the inquiry before changing consultations.", Assert.Throws<InvalidOperationException>(() =>
            store.Save("consultations", null, new Dictionary<string, string> { ["inquiry_id"] = inquiry.ToString(), ["date"] = "2026-06-05", ["time"] = "10:30", ["purpose"] = "First meeting", ["status"] = "Scheduled" })).Message);
        Assert.Equal("Reopen the inquiry before converting it.", Assert.Throws<InvalidOperationException>(() => store.ConvertInquiry(inquiry, 1, true)).Message);
        var open = store.Save("inquiries", null, Inquiry());
        // Times must match HH:mm, so 9.30 fails.
        Assert.Equal("Time must use HH:mm.", Assert.Throws<ArgumentException>(() =>
            store.Save("consultations", null, new Dictionary<string, string> { ["inquiry_id"] = open.ToString(), ["date"] = "2026-06-05", ["time"] = "9.30", ["purpose"] = "First meeting", ["status"] = "Scheduled" })).Message);
    }

    [Fact]
    public void ConversionAsksForDuplicateAcknowledgementAndIsIdempotent()
    {
        using var ws = new Workspace();
        var store = ws.Licensed();
        store.Save("clients", null, Records.Client("meera iyer"));
        var inquiry = store.Save("inquiries", null, Inquiry());
        // The lowercase name still counts as a match, so conversion stops for acknowledgement
        // until the third argument is true.
        Assert.Contains("Possible existing client match", Assert.Throws<InvalidOperationException>(() => store.ConvertInquiry(inquiry, 1, false)).Message);
        // A second argument of 2 instead of 1 is rejected with a Refresh message even when the
        // match is acknowledged.
        Assert.Contains("Refresh", Assert.Throws<InvalidOperationException>(() => store.ConvertInquiry(inquiry, 2, true)).Message);
        var client = store.ConvertInquiry(inquiry, 1, true);
        // Converting again returns the same client without asking for acknowledgement again.
        Assert.Equal(client, store.ConvertInquiry(inquiry, 1, false));
        var clients = store.List("clients");
        Assert.Equal(2, clients.Count);
        // The inquiry summary becomes the new client's notes.
        Assert.Equal("Property dispute", clients.Single(row => Convert.ToInt64(row["id"]) == client)["notes"]);
        // A different name with no phone matches nothing, so conversion goes through without
        // acknowledgement and makes another client.
        var other = Inquiry(name: "Ravi Menon"); other.Remove("phone");
        var fresh = store.Save("inquiries", null, other);
        Assert.NotEqual(client, store.ConvertInquiry(fresh, 1, false));
    }
}

public sealed class DashboardAndReminderTests
{
    [Fact]
    public void FiguresAndRemindersFollowTheRecords()
    {
        // Today comes from the system clock, and all dates below are offsets from it.
        using var ws = new Workspace { Today = DateOnly.FromDateTime(DateTime.Today) };
        var store = ws.Licensed();
        string Day(int offset) => ws.Today.AddDays(offset).ToString("yyyy-MM-dd");
        var caseId = store.Save("cases", null, Records.Case(store.Save("clients", null, Records.Client())));
        store.Save("cases", null, new Dictionary<string, string>(Records.Case(store.Save("clients", null, Records.Client("Ravi Menon")))) { ["status"] = "Closed" });
        store.Save("hearings", null, new Dictionary<string, string> { ["case_id"] = caseId.ToString(), ["date"] = Day(10), ["time"] = "11:00", ["purpose"] = "Evidence" });
        store.Save("hearings", null, new Dictionary<string, string> { ["case_id"] = caseId.ToString(), ["date"] = Day(45), ["purpose"] = "Final arguments" });
        store.Save("tasks", null, new Dictionary<string, string> { ["title"] = "File reply", ["due_date"] = Day(-2), ["status"] = "Pending" });
        store.Save("tasks", null, new Dictionary<string, string> { ["title"] = "Draft notice", ["due_date"] = Day(3), ["status"] = "In progress" });
        store.Save("tasks", null, new Dictionary<string, string> { ["title"] = "Old work", ["due_date"] = Day(-9), ["status"] = "Done" });
        var inquiry = store.Save("inquiries", null, new Dictionary<string, string> { ["name"] = "Ravi", ["summary"] = "Lease", ["priority"] = "Low", ["status"] = "New" });
        store.Save("consultations", null, new Dictionary<string, string> { ["inquiry_id"] = inquiry.ToString(), ["date"] = Day(5), ["time"] = "16:00", ["assigned_to"] = "owner", ["purpose"] = "Lease review", ["status"] = "Scheduled" });
        var invoice = store.Save("invoices", null, new Dictionary<string, string> { ["number"] = "INV-1", ["case_id"] = caseId.ToString(), ["date"] = Day(0), ["due_date"] = Day(10), ["description"] = "Fees", ["amount"] = "1000.00" });
        store.Save("payments", null, new Dictionary<string, string> { ["invoice_id"] = invoice.ToString(), ["date"] = Day(0), ["amount"] = "400.00", ["method"] = "Cash", ["reference"] = "R1" });
        store.Save("expenses", null, new Dictionary<string, string> { ["date"] = Day(0), ["description"] = "Stamps", ["amount"] = "50.25" });
        var figures = store.Dashboard();
        // Money figures are in hundredths of a rupee: 1000.00 billed less 400.00 received gives
        // 60000 outstanding, 400.00 gives 40000, and 50.25 in expenses gives 5025; the closed case
        // and the done task drop out.
        Assert.Equal(2L, Convert.ToInt64(figures["Clients"]));
        Assert.Equal(1L, Convert.ToInt64(figures["Active_cases"]));
        // Both hearings, 10 and 45 days ahead, count as upcoming.
        Assert.Equal(2L, Convert.ToInt64(figures["Upcoming_hearings"]));
        Assert.Equal(1L, Convert.ToInt64(figures["Overdue_tasks"]));
        Assert.Equal(60000L, Convert.ToInt64(figures["Outstanding_INR"]));
        Assert.Equal(40000L, Convert.ToInt64(figures["Received_INR"]));
        Assert.Equal(5025L, Convert.ToInt64(figures["Expenses_INR"]));
        var reminders = store.Reminders();
        // Only the hearing 10 days out is a reminder; the one 45 days out counts on the dashboard
        // but not here.
        Assert.Equal("Evidence", Assert.Single(reminders, r => r.Kind == "Hearing").Title);
        Assert.Equal("File reply", Assert.Single(reminders, r => r.Kind == "Overdue task").Title);
        Assert.Equal("Draft notice", Assert.Single(reminders, r => r.Kind == "Task due").Title);
        // A consultation's detail joins its time and assignee.
        Assert.Equal("16:00 owner", Assert.Single(reminders, r => r.Kind == "Consultation").Detail);
    }
}

public sealed class DocumentTests
{
    [Fact]
    public void ImportListViewAndIntegrity()
    {
        using var ws = new Workspace();
        var store = ws.Licensed();
        var caseId = store.Save("cases", null, Records.Case(store.Save("clients", null, Records.Client())));
        // An executable is refused by type.
        Assert.Throws<ArgumentException>(() => store.ImportDocument(caseId, ws.File("setup.exe")));
        Assert.Equal("Select a valid case.", Assert.Throws<ArgumentException>(() => store.ImportDocument(caseId + 99, ws.File("plaint.pdf"))).Message);
        // Extension case is ignored and the original name is kept.
        var id = store.ImportDocument(caseId, ws.File("Plaint.PDF", "%PDF plaint"));
        Assert.Equal("Plaint.PDF", Assert.Single(store.Documents())["name"]);
        var view = store.CreateDocumentViewCopy(id);
        Assert.Equal("%PDF plaint", File.ReadAllText(view));
        Assert.True(File.GetAttributes(view).HasFlag(FileAttributes.ReadOnly));
        // Changing the stored file makes DocumentPath throw, so the path is handed out only after
        // the content is checked.
        File.AppendAllText(store.DocumentPath(id), " altered");
        Assert.Throws<InvalidDataException>(() => store.DocumentPath(id));
        // Disposing the store removes view copies.
        store.Dispose();
        Assert.False(File.Exists(view));
    }
}

public sealed class ExportTests
{
    [Fact]
    public void ExportsAllOrChosenRowsWithMoneyAndFormulaGuards()
    {
        using var ws = new Workspace();
        var store = ws.Licensed();
        var caseId = store.Save("cases", null, Records.Case(store.Save("clients", null, Records.Client("=HYPERLINK(\"x\")"))));
        var first = store.Save("invoices", null, new Dictionary<string, string> { ["number"] = "INV-1", ["case_id"] = caseId.ToString(), ["date"] = "2026-06-01", ["due_date"] = "2026-06-30", ["description"] = "+Retainer", ["amount"] = "1234.5" });
        var second = store.Save("invoices", null, new Dictionary<string, string> { ["number"] = "INV-2", ["case_id"] = caseId.ToString(), ["date"] = "2026-06-01", ["due_date"] = "2026-06-30", ["description"] = "Appearance", ["amount"] = "99" });
        var all = ws.NewPath("invoices.csv");
        store.ExportCsv("invoices", all);
        var lines = File.ReadAllLines(all);
        // The header row comes first, each field quoted.
        Assert.Equal("\"id\",\"number\",\"case_id\",\"date\",\"due_date\",\"description\",\"amount\"", lines[0]);
        Assert.Equal($"\"{first}\",\"INV-1\",\"{caseId}\",\"2026-06-01\",\"2026-06-30\",\"'+Retainer\",\"1234.50\"", lines[2]);
        Assert.Equal(3, lines.Length);
        var chosen = ws.NewPath("chosen.csv");
        store.ExportCsv("invoices", chosen, [second]);
        // Given ids limit the export to those rows.
        Assert.Equal(["\"id\"", $"\"{second}\""], File.ReadAllLines(chosen).Select(line => line.Split(',')[0]));
        var clients = ws.NewPath("clients.csv");
        store.ExportCsv("clients", clients);
        // The client's formula name is prefixed with an apostrophe and its quotes are doubled.
        Assert.StartsWith("\"1\",\"'=HYPERLINK(\"\"x\"\")\"", File.ReadAllLines(clients)[1]);
        // An id of 0 is refused.
        Assert.Throws<ArgumentException>(() => store.ExportCsv("invoices", ws.NewPath("bad.csv"), [0]));
    }
}
