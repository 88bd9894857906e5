/*
 * Contract a welcome view calls to open, ask about, pick or discover library folders, report
 * library changes, and close itself.
 */
using System.Windows.Controls;
using GalroVik.Preview.Services;

namespace GalroVik.Preview.Views;

internal interface ILibraryWelcomeHost
{
    string OpenLibraryRoot { get; }
    void OpenLibrary(string folder);
    void AskLibrary(string folder);
    string? PickFolder(out bool discover);
    void DiscoverLibrary(string folder);
    void LibrariesChanged();
    void CloseWelcome();
}
