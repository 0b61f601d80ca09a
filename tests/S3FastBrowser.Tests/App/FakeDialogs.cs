using S3FastBrowser.App.Services;
using S3FastBrowser.App.ViewModels;
using S3FastBrowser.Core.Models;

namespace S3FastBrowser.Tests.App;

/// <summary>
/// Answers the view models' prompts as a user would, from answers the test queues; records what
/// was shown. An unqueued prompt is answered as cancelled.
/// </summary>
public sealed class FakeDialogs : IDialogService
{
    /// <summary>
    /// Every prompt that uses Next takes answers from this one queue in order, whatever the prompt.
    /// Each answer must be of the type that prompt returns, or the cast fails.
    /// </summary>
    public Queue<object?> Answers { get; } = new();
    public List<string> Messages { get; } = new();
    public string? Clipboard { get; set; }
    public IReadOnlyList<string> ClipboardFiles { get; set; } = Array.Empty<string>();
    public Func<PropertiesViewModel, Task>? OnProperties { get; set; }
    public Func<ShareLinkViewModel, Task>? OnShareLink { get; set; }
    public Func<VersionsViewModel, Task>? OnVersions { get; set; }
    public Func<TransferSettings, LicenseViewModel, TransferSettings?>? OnSettings { get; set; }
    public Func<Func<Task>?, Task>? OnAbout { get; set; }

    /// <summary>
    /// With the queue empty, the prompt returns the given cancel value.
    /// </summary>
    private T Next<T>(T cancelled) => Answers.Count > 0 ? (T)Answers.Dequeue()! : cancelled;

    public Task<ConnectionProfile?> EditConnectionAsync(ConnectionProfile? existing = null) => Task.FromResult(Next<ConnectionProfile?>(null));
    /// <summary>
    /// Settings come from OnSettings, not the queue. When it is unset the result is null, which
    /// means cancelled.
    /// </summary>
    public Task<TransferSettings?> EditSettingsAsync(TransferSettings current, LicenseViewModel license, SettingsTab tab = SettingsTab.General) =>
        Task.FromResult(OnSettings?.Invoke(current, license));
    public Task<bool> ConfirmAsync(string title, string message, string confirmText, bool destructive = false) => Task.FromResult(Next(false));
    public Task<int?> ChooseAsync(string title, string message, int defaultIndex, params string[] labels) => Task.FromResult(Next<int?>(null));
    public Task<string?> PromptAsync(string title, string message, string initial) => Task.FromResult(Next<string?>(null));
    /// <summary>
    /// Messages are recorded and consume no answer.
    /// </summary>
    public Task ShowMessageAsync(string title, string message) { Messages.Add(message); return Task.CompletedTask; }
    public Task<IReadOnlyList<string>> PickFilesAsync(string title) => Task.FromResult(Next<IReadOnlyList<string>>(Array.Empty<string>()));
    public Task<string?> PickFolderAsync(string title) => Task.FromResult(Next<string?>(null));
    /// <summary>
    /// The view-only dialogs call the test's hook if one is set, and otherwise complete at once.
    /// </summary>
    public Task ShowPropertiesAsync(PropertiesViewModel viewModel) => OnProperties?.Invoke(viewModel) ?? Task.CompletedTask;
    public Task ShowShareLinkAsync(ShareLinkViewModel viewModel) => OnShareLink?.Invoke(viewModel) ?? Task.CompletedTask;
    public Task ShowVersionsAsync(VersionsViewModel viewModel) => OnVersions?.Invoke(viewModel) ?? Task.CompletedTask;
    public Task<string?> PickSaveFileAsync(string title, string suggestedName) => Task.FromResult(Next<string?>(null));
    public Task ShowAboutAsync(Func<Task>? checkForUpdates = null) => OnAbout?.Invoke(checkForUpdates) ?? Task.CompletedTask;
    /// <summary>
    /// The clipboard lives in memory, so a read returns whatever was last set.
    /// </summary>
    public Task SetClipboardTextAsync(string text) { Clipboard = text; return Task.CompletedTask; }
    public Task<string?> GetClipboardTextAsync() => Task.FromResult(Clipboard);
    public Task<IReadOnlyList<string>> GetClipboardFilesAsync() => Task.FromResult(ClipboardFiles);
    public Task SetClipboardFilesAsync(IReadOnlyList<string> paths) { ClipboardFiles = paths; return Task.CompletedTask; }
}
