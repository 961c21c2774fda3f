/*
 * Maps a page key to the tutorial videos shown for that page. Each video pairs a title with a
 * video ID that becomes a short link.
 */
namespace LegalDesk.App;

internal static class TutorialLinks
{
    /// <summary>
    /// Videos shared by several pages are kept as single instances.
    /// </summary>
    private static readonly Video Directories = new("Client, employee & court directories", "ucMLYq-zPzo");
    private static readonly Video CaseWork = new("Clients, cases & hearings", "b-aJG7UdYDw");
    private static readonly Video Calendar = new("Tasks, calendar & hearing follow-up", "CvAzaInHhng");
    private static readonly Video Billing = new("Billing, payments & expenses", "6i0aPugaow4");
    private static readonly Video Intake = new("Inquiries & consultations", "-BGjOKgi5Fs");
    private static readonly Video Subscription = new("Subscription, license expiry & help", "U8Z3OT-E03s");

    internal sealed record Video(string Title, string Id)
    {
        /// <summary>
        /// Builds a new Uri on each access by appending the ID to the short-link host.
        /// </summary>
        public Uri Url => new("https://youtu.be/" + Id);
    }

    /// <summary>
    /// Matching is exact and case-sensitive, and an unknown key yields an empty list rather than
    /// null. Some pages get two videos in a fixed order; for example, settings returns the staff
    /// video first, then the shared subscription video.
    /// </summary>
    internal static IReadOnlyList<Video> ForPage(string page) => page switch
    {
        "dashboard" => [new Video("Dashboard, search & CSV export", "wNRTp7-i6Jw"), new Video("Firm setup & registration", "9eqKdUwL3o8")],
        "clients" => [Directories, CaseWork],
        "employees" or "courts" => [Directories],
        "cases" => [new Video("Court selection by state, district or bench (Hinglish)", "NzME-yQrGxI"), CaseWork],
        "hearings" => [CaseWork, Calendar],
        "tasks" or "calendar" => [Calendar],
        "documents" => [new Video("PDF, Word & case documents", "wzgQ_EE-9Eg")],
        "invoices" or "payments" or "expenses" => [Billing],
        "inquiries" or "consultations" => [Intake],
        "subscription" => [Subscription],
        "drive" => [new Video("Backup, restore & recovery", "G86NP5yzkXs")],
        "settings" => [new Video("Staff users, permissions & LAN setup", "YgrM9ZnBDoE"), Subscription],
        "audit" => [new Video("Audit history & record accountability", "GD4kiQann8w")],
        _ => Array.Empty<Video>()
    };
}
