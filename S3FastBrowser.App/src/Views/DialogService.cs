/*
 * Builds the app's modal dialogs, file pickers and clipboard access, all tied to the one owner
 * window passed to the constructor. Dialogs with their own window class get a view model and are
 * awaited until they close. Confirm, choose and message all go through one button dialog built in
 * code, and the text prompt builds its own window from the same factory. Pickers and clipboard
 * calls go through the owner's storage provider and clipboard, turning storage items into local
 * paths and dropping items that have none.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using S3FastBrowser.App.Services;
using S3FastBrowser.App.ViewModels;
using S3FastBrowser.Core.Models;

namespace S3FastBrowser.App.Views;

/// <summary>
/// Avalonia implementation of the shell's dialogs and file pickers.
/// </summary>
public sealed class DialogService : IDialogService
{
    /// <summary>
    /// Every dialog opens modal to this window, and its storage provider and clipboard serve the
    /// picker and clipboard methods.
    /// </summary>
    private readonly Window _owner;

    public DialogService(Window owner)
    {
        _owner = owner;
    }

    public async Task<ConnectionProfile?> EditConnectionAsync(ConnectionProfile? existing)
    {
        var vm = new ConnectionDialogViewModel(existing);
        var dialog = new ConnectionDialog { DataContext = vm };
        // ShowDialog<T> completes with the value the dialog passes to Close, or the default (null
        // here) if it closes without one.
        return await dialog.ShowDialog<ConnectionProfile?>(_owner);
    }

    public async Task<TransferSettings?> EditSettingsAsync(TransferSettings current, LicenseViewModel license, SettingsTab tab = SettingsTab.General)
    {
        var vm = new SettingsDialogViewModel(current, license);
        var dialog = new SettingsDialog { DataContext = vm };
        // The tab is chosen before the window is shown, so it opens on the requested page.
        dialog.ShowTab(tab);

        return await dialog.ShowDialog<TransferSettings?>(_owner);
    }

    public async Task<bool> ConfirmAsync(string title, string message, string confirmText, bool danger = false)
    {
        // The confirm text sits at index 0, so it gets the accent style and, when danger is set,
        // the red fill. Cancel at index 1 is the cancel button.
        var result = await ShowButtonsAsync(title, message, [confirmText, S3FastBrowser.Core.Localization.Loc.Get("common_cancel")],
            dangerIndex: danger ? 0 : -1, cancelIndex: 1);
        // Only a click on the confirm button gives true; clicking Cancel (1) or closing without a
        // click (null) both give false.
        return result == 0;
    }

    /// <summary>
    /// The cancel button still reports its own index when clicked; only closing the window without
    /// a click gives null.
    /// </summary>
    public Task<int?> ChooseAsync(string title, string message, int cancelIndex, params string[] options)
        => ShowButtonsAsync(title, message, options, dangerIndex: -1, cancelIndex);

    public async Task ShowMessageAsync(string title, string message)
    {
        // The single OK button is also the cancel button, and its result is discarded.
        await ShowButtonsAsync(title, message, ["OK"], dangerIndex: -1, cancelIndex: 0);
    }

    public async Task<string?> PromptAsync(string title, string message, string initial)
    {
        var box = new TextBox { Text = initial, MinWidth = 380 };

        var dialog = CreateDialog(title);
        // Stays null unless OK is clicked, so Cancel, Escape or closing the window all return
        // null.
        string? result = null;

        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Classes.Add("accent");
        ok.Click += (_, _) =>
        {
            result = box.Text;
            dialog.Close();
        };
        var cancel = new Button { Content = Core.Localization.Loc.Get("common_cancel"), IsCancel = true, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += (_, _) => dialog.Close();

        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = message },
                box,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Margin = new Avalonia.Thickness(0, 8, 0, 0),
                    Children = { ok, cancel },
                },
            },
        };

        dialog.Opened += (_, _) =>
        {
            box.Focus();
            // Preselect the stem so a rename doesn't require clearing everything first.
            var dot = initial.LastIndexOf('.');
            box.SelectionStart = 0;
            // "report.pdf" has its dot at 6, so "report" is selected; ".env" (dot at 0) and
            // "README" (no dot, -1) select the whole text.
            box.SelectionEnd = dot > 0 ? dot : initial.Length;
        };

        // The untyped ShowDialog returns nothing; the answer comes back through the result
        // variable set by the OK handler.
        await dialog.ShowDialog(_owner);
        return result;
    }

    public async Task<IReadOnlyList<string>> PickFilesAsync(string title)
    {
        var files = await _owner.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = true,
        });
        // Items without a local path are dropped, so the list can be shorter than the selection; a
        // cancelled picker gives an empty list.
        return files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
    }

    public async Task<string?> PickFolderAsync(string title)
    {
        var folders = await _owner.StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
        });
        // Returns the single chosen folder's path, or null when the picker was cancelled or the
        // folder has no local path.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    public async Task ShowPropertiesAsync(PropertiesViewModel viewModel)
    {
        var dialog = new PropertiesDialog { DataContext = viewModel };
        await dialog.ShowDialog(_owner);
    }

    public async Task ShowShareLinkAsync(ShareLinkViewModel viewModel)
    {
        var dialog = new ShareLinkDialog { DataContext = viewModel };
        await dialog.ShowDialog(_owner);
    }

    public async Task ShowVersionsAsync(VersionsViewModel viewModel)
    {
        var dialog = new VersionsDialog { DataContext = viewModel };
        await dialog.ShowDialog(_owner);
    }

    public async Task<string?> PickSaveFileAsync(string title, string suggestedName)
    {
        var file = await _owner.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            ShowOverwritePrompt = true,
        });
        // file is null when the save picker is cancelled, which gives null.
        return file?.TryGetLocalPath();
    }

    public async Task ShowAboutAsync(Func<Task>? checkForUpdates = null)
    {
        var dialog = new AboutDialog();
        // The manual "Check for updates" button only appears when there is an updater.
        dialog.CheckUpdatesButton.IsVisible = checkForUpdates != null;
        await dialog.ShowDialog(_owner);
        // The update check runs only after the About window has closed, and only if the dialog's
        // flag was set and a callback exists.
        if (dialog.CheckUpdatesRequested && checkForUpdates != null)
        {
            await checkForUpdates();
        }
    }

    public async Task SetClipboardTextAsync(string text)
    {
        // With no clipboard, the call quietly does nothing.
        var clipboard = _owner.Clipboard;
        if (clipboard != null)
        {
            await clipboard.SetTextAsync(text);
        }
    }

    public async Task<string?> GetClipboardTextAsync()
    {
        var clipboard = _owner.Clipboard;
        return clipboard != null ? await clipboard.TryGetTextAsync() : null;
    }

    public async Task<IReadOnlyList<string>> GetClipboardFilesAsync()
    {
        var clipboard = _owner.Clipboard;
        if (clipboard == null)
        {
            return Array.Empty<string>();
        }
        var items = await clipboard.TryGetFilesAsync();
        // A null result from the clipboard becomes an empty list, and files without a local path
        // are dropped.
        return items?.Select(i => i.TryGetLocalPath()).OfType<string>().ToList() ?? new List<string>();
    }

    public async Task SetClipboardFilesAsync(IReadOnlyList<string> paths)
    {
        var clipboard = _owner.Clipboard;
        if (clipboard == null)
        {
            return;
        }
        var items = new List<Avalonia.Platform.Storage.IStorageItem>();
        foreach (var path in paths)
        {
            // An existing directory is looked up as a folder, anything else as a file; paths the
            // provider cannot resolve give null and are skipped.
            var item = Directory.Exists(path)
                ? (Avalonia.Platform.Storage.IStorageItem?)await _owner.StorageProvider.TryGetFolderFromPathAsync(path)
                : await _owner.StorageProvider.TryGetFileFromPathAsync(path);
            if (item != null)
            {
                items.Add(item);
            }
        }
        // When no path resolved, the clipboard is left unchanged rather than cleared.
        if (items.Count > 0)
        {
            await clipboard.SetFilesAsync(items);
        }
    }

    /// <summary>
    /// Shows a message with one button per option; returns the chosen index,
    /// or null when the dialog is dismissed without a choice.
    /// </summary>
    private async Task<int?> ShowButtonsAsync(string title, string message, string[] options, int dangerIndex, int cancelIndex)
    {
        var dialog = CreateDialog(title);
        // Set only by a button click; any other way of closing leaves it null.
        int? result = null;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Avalonia.Thickness(0, 16, 0, 0),
        };

        for (var i = 0; i < options.Length; i++)
        {
            // The for-loop variable is shared by all iterations, so each handler needs its own
            // copy; otherwise every button would report options.Length.
            var index = i;
            var button = new Button { Content = options[i], MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
            // The first option always gets the accent style, whatever dangerIndex or cancelIndex
            // are.
            if (i == 0)
            {
                button.Classes.Add("accent");
            }
            if (i == dangerIndex)
            {
                // The red brush is set directly on the button, so on a danger button at index 0 it
                // takes precedence over the accent style's background.
                button.Background = new SolidColorBrush(Color.Parse("#C42B1C"));
                button.Foreground = Brushes.White;
            }
            if (i == cancelIndex)
            {
                button.IsCancel = true;
            }
            button.Click += (_, _) =>
            {
                result = index;
                dialog.Close();
            };
            buttons.Children.Add(button);
        }

        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(22, 20),
            MaxWidth = 560,
            Children =
            {
                // Selectable so users can select and copy any message text
                // (HEAD headers, upload errors...).
                new SelectableTextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                buttons,
            },
        };

        // Escape closes the dialog even when no option is the cancel button, for example with a
        // cancelIndex of -1 from ChooseAsync.
        dialog.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                dialog.Close();
            }
        };

        await dialog.ShowDialog(_owner);
        return result;
    }

    private static Window CreateDialog(string title)
    {
        // Shared window settings: the window fits its content (at least 360 wide), cannot be
        // resized, opens centered on its owner and has no taskbar entry.
        return new Window
        {
            Title = title,
            // Size the dialog to its content and keep it there.
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 360,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
    }
}
