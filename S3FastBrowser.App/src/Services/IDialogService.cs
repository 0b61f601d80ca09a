using S3FastBrowser.App.ViewModels;
using S3FastBrowser.Core.Models;

namespace S3FastBrowser.App.Services;

/// <summary>
/// Selects which page the settings editor opens on; General is the default for EditSettingsAsync.
/// </summary>
public enum SettingsTab { General, License, Copilot }

/// <summary>
/// Abstracts all modal dialogs, pickers and clipboard access so view models can ask for user input
/// without referencing UI types. Cancellation is reported as null, or as an empty list for file
/// pickers, rather than by throwing.
/// </summary>
public interface IDialogService
{
    /// <summary>Shows the connection editor. Returns the edited connection or null if cancelled.</summary>
    Task<ConnectionProfile?> EditConnectionAsync(ConnectionProfile? existing = null);

    /// <summary>Shows the settings editor. Returns updated settings or null if cancelled.</summary>
    Task<TransferSettings?> EditSettingsAsync(TransferSettings current, LicenseViewModel license, SettingsTab tab = SettingsTab.General);

    /// <summary>Yes/No confirm dialog.</summary>
    Task<bool> ConfirmAsync(string title, string message, string confirmText, bool destructive = false);

    /// <summary>Multi-choice dialog. Returns selected index or null if cancelled.</summary>
    Task<int?> ChooseAsync(string title, string message, int defaultIndex, params string[] labels);

    /// <summary>Text prompt dialog (folder / file name).</summary>
    Task<string?> PromptAsync(string title, string message, string initial);

    /// <summary>Informational message.</summary>
    Task ShowMessageAsync(string title, string message);

    /// <summary>Open file picker. Returns local paths.</summary>
    Task<IReadOnlyList<string>> PickFilesAsync(string title);

    /// <summary>Open folder picker. Returns local path or null.</summary>
    Task<string?> PickFolderAsync(string title);

    /// <summary>Properties dialog for an object.</summary>
    Task ShowPropertiesAsync(PropertiesViewModel viewModel);

    /// <summary>Presigned share link dialog.</summary>
    Task ShowShareLinkAsync(ShareLinkViewModel viewModel);

    /// <summary>Object versions dialog.</summary>
    Task ShowVersionsAsync(VersionsViewModel viewModel);

    /// <summary>Save-file picker for downloads. Returns the chosen local path, or null if cancelled.</summary>
    Task<string?> PickSaveFileAsync(string title, string suggestedName);

    /// <summary>About dialog with version info.</summary>
    Task ShowAboutAsync(Func<Task>? checkForUpdates = null);

    /// <summary>Sets clipboard text.</summary>
    Task SetClipboardTextAsync(string text);

    /// <summary>Gets clipboard text.</summary>
    Task<string?> GetClipboardTextAsync();

    /// <summary>Gets local file paths currently on the clipboard (for copy/paste between folders).</summary>
    Task<IReadOnlyList<string>> GetClipboardFilesAsync() => Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

    /// <summary>Puts local file paths onto the clipboard (for copy/paste between folders).</summary>
    Task SetClipboardFilesAsync(IReadOnlyList<string> paths) => Task.CompletedTask;
}
