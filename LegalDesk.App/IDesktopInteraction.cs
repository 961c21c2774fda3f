/*
 * Abstracts desktop dialogs and shell actions: choosing files, confirming, informing and opening
 * documents.
 */
namespace LegalDesk.App;

public interface IDesktopInteraction
{
    string? OpenFile(string title, string filter);
    string? SaveFile(string filename, string filter);
    bool Confirm(string text, string title);
    void Inform(string text, string title);
    void OpenDocument(string path);
}
