/*
 * Creates share links for the selected files through each file's drive provider. The expiry
 * choices are the fixed presets that fit within the first file's provider limit, plus one
 * custom-hours entry. Generating calls CreateShareLinkAsync once per file and joins the URLs into
 * Result. Changing any option clears Result, which also disables Copy. Copying passes Result to
 * the clipboard delegate and marks Status as copied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using S3FastBrowser.Core.Localization;
using S3FastBrowser.Core.Models;
using S3FastBrowser.Core.Providers;

namespace S3FastBrowser.App.ViewModels;

/// <summary>Dialog to create presigned / SAS share links for the selected files.</summary>
public sealed partial class ShareLinkViewModel : ObservableObject
{
    readonly IReadOnlyList<FileItemViewModel> _files;
    readonly Func<string, Task> _copyToClipboard;
    readonly (string Key, TimeSpan Value)[] _presets;
    readonly TimeSpan _max;

    static readonly (string Key, TimeSpan Value)[] AllPresets =
    {
        ("share_15min", TimeSpan.FromMinutes(15)),
        ("share_1h", TimeSpan.FromHours(1)),
        ("share_24h", TimeSpan.FromDays(1)),
        ("share_7d", TimeSpan.FromDays(7)),
        ("share_30d", TimeSpan.FromDays(30)),
    };

    public ShareLinkViewModel(IReadOnlyList<FileItemViewModel> files, Func<string, Task> copyToClipboard)
    {
        _files = files;
        _copyToClipboard = copyToClipboard;
        // A null limit becomes zero, which removes every preset and leaves only the custom entry;
        // GenerateAsync then rejects any validity, because every positive value exceeds zero.
        _max = files[0].Drive.Provider.MaxShareLinkValidity ?? TimeSpan.Zero;
        // For example, a 7-day limit keeps 15min, 1h, 24h and 7d and drops 30d.
        _presets = AllPresets.Where(p => p.Value <= _max).ToArray();
        var options = new List<string>(_presets.Select(p => Loc.Get(p.Key)));
        options.Add(Loc.Get("share_custom"));
        ExpiryOptions = options.ToArray();
        // The default is the third preset (24h) when at least three remain. With no presets left,
        // it is the custom entry.
        _expiryIndex = Math.Max(0, Math.Min(2, _presets.Length - 1));
        _customHours = 48;
    }

    public string Title => _files.Count == 1 ? _files[0].Name : Loc.F("share_n_files", _files.Count);
    public string Subtitle => _files[0].Drive.Name + " · " + Loc.Get(_files[0].Drive.Kind == ProviderKind.AzureBlob ? "share_kind_sas" : "share_kind_presigned");
    /// <summary>
    /// A limit of 7 days shows 7 with share_max_days. A 12-hour limit has TotalDays 0.5, so it
    /// shows 12 with share_max_hours.
    /// </summary>
    public string MaxText => _max.TotalDays >= 1 ? Loc.F("share_max_days", _max.TotalDays) : Loc.F("share_max_hours", _max.TotalHours);

    public string[] ExpiryOptions { get; }
    /// <summary>
    /// The custom entry is appended after the presets, so its index equals _presets.Length.
    /// </summary>
    public bool IsCustom => ExpiryIndex >= _presets.Length;
    public bool HasResult => Result.Length > 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustom))]
    private int _expiryIndex;
    [ObservableProperty]
    private decimal _customHours;
    [ObservableProperty]
    private bool _forceDownload = true;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasResult))]
    [NotifyCanExecuteChangedFor(nameof(CopyCommand))]
    private string _result = string.Empty;
    [ObservableProperty]
    private string _status = string.Empty;
    [ObservableProperty]
    private bool _isError;
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Clearing Result on every option change prevents a link made with old settings from being
    /// shown or copied.
    /// </summary>
    partial void OnExpiryIndexChanged(int value) => Result = string.Empty;
    partial void OnCustomHoursChanged(decimal value) => Result = string.Empty;
    partial void OnForceDownloadChanged(bool value) => Result = string.Empty;

    [RelayCommand]
    private async Task GenerateAsync()
    {
        // When custom is selected, CustomHours is converted to double hours; otherwise the index
        // selects a preset.
        var validity = IsCustom ? TimeSpan.FromHours((double)CustomHours) : _presets[ExpiryIndex].Value;
        // Both presets and custom values are checked. For example, 48 hours passes under a 7-day
        // limit, while 0 or a negative value fails.
        if (validity <= TimeSpan.Zero || validity > _max)
        {
            IsError = true;
            Status = Loc.Get("share_invalid_validity") + " " + MaxText;
            return;
        }
        IsBusy = true;
        IsError = false;
        Status = Loc.Get("share_generating");
        try
        {
            var lines = new List<string>();
            var notes = new HashSet<string>();
            DateTimeOffset expiresOn = default;
            foreach (var f in _files)
            {
                var link = await f.Drive.Provider.CreateShareLinkAsync(f.Item.Path, validity, ForceDownload);
                // A single file yields the bare URL; with several files, each line is the name, a
                // tab, then the URL.
                lines.Add(_files.Count == 1 ? link.Url.AbsoluteUri : f.Name + "\t" + link.Url.AbsoluteUri);
                // Only the last link's expiry is kept and reported.
                expiresOn = link.ExpiresOn;
                // The set keeps each distinct provider note only once.
                if (link.Note is not null) notes.Add(link.Note);
            }
            Result = string.Join(Environment.NewLine, lines);
            Status = Loc.F("share_valid_until", expiresOn.ToLocalTime().ToString("g"))
                + (notes.Count > 0 ? " " + string.Join(" ", notes) : string.Empty);
        }
        catch (Exception ex)
        {
            IsError = true;
            Result = string.Empty;
            // GetBaseException reports the innermost exception's message.
            Status = ex.GetBaseException().Message;
        }
        finally
        {
            // Busy is reset even when a provider call throws.
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(HasResult))]
    private async Task CopyAsync()
    {
        await _copyToClipboard(Result);
        // The copy confirmation is prepended once, so the expiry text stays visible.
        var copied = _files.Count == 1 ? Loc.Get("share_copied_one") : Loc.F("share_copied_many", _files.Count);
        if (!Status.StartsWith(copied, StringComparison.Ordinal)) Status = copied + " " + Status;
    }
}
