/*
 * Backs a properties window for one file item. LoadAsync lists the name, type and drive, then
 * appends the key/value pairs the provider returns, and turns any failure into an error row.
 * ComputeHashAsync streams the object once through MD5 and SHA-256 with progress reports, adds
 * both digests as rows and compares the MD5 with the provider's stored Content-MD5 or, for objects
 * without a part count, an MD5-style ETag. While a hash runs, invoking the same command again, or
 * calling Cancel, cancels it.
 */
using System.Buffers;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using S3FastBrowser.App.Services;
using S3FastBrowser.Core.Localization;
using S3FastBrowser.Core.Util;

namespace S3FastBrowser.App.ViewModels;

public sealed record PropertyEntry(string Key, string Value);

public sealed partial class PropertiesViewModel : ObservableObject
{
    private readonly FileItemViewModel _item;
    /// <summary>
    /// Created for each hash run; cancelled by a second invocation of the hash command or by
    /// Cancel.
    /// </summary>
    private CancellationTokenSource? _hashCts;

    public PropertiesViewModel(FileItemViewModel item)
    {
        _item = item;
        Entries = [];
    }

    public string Title => _item.Name;
    public string WindowTitle => Loc.F("props_title", _item.Name);
    public ObservableCollection<PropertyEntry> Entries { get; }

    public string HashButtonText => Loc.Get(IsHashing
        ? "props_hash_cancel" : "props_hash_compute");

    public string IconKey => _item.IconKey;
    public string BrushKey => _item.BrushKey;

    [ObservableProperty] private bool _isLoading = true;
    [ObservableProperty] private string _hashStatus = string.Empty;
    [ObservableProperty] private double _hashProgress;

    /// <summary>
    /// Changing this also raises a change for HashButtonText, so the one button flips between
    /// compute and cancel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HashButtonText))]
    private bool _isHashing;

    public bool CanHash => !_item.IsDirectory;

    public async Task LoadAsync()
    {
        try
        {
            Entries.Add(new PropertyEntry(Loc.Get("props_name"), _item.Name));
            Entries.Add(new PropertyEntry(Loc.Get("prop_type"), _item.TypeText));
            Entries.Add(new PropertyEntry("Drive", _item.Drive.Name + " (" + _item.Drive.KindLabel + ")"));
            // Passed no token, so this request cannot be cancelled from here.
            var props = await _item.Drive.Provider.GetPropertiesAsync(_item.Item.Path, CancellationToken.None);
            foreach (var kv in props) Entries.Add(new PropertyEntry(kv.Key, kv.Value));
        }
        catch (Exception ex)
        {
            Entries.Add(new PropertyEntry(Loc.Get("props_error"), ex.GetBaseException().Message));
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ComputeHashAsync()
    {
        // A press during a running hash only requests cancellation; the running call then ends
        // through its cancellation handler and its finally block.
        if (IsHashing)
        {
            _hashCts?.Cancel();
            return;
        }

        _hashCts = new CancellationTokenSource();
        var ct = _hashCts.Token;
        IsHashing = true;
        HashProgress = 0;
        // The pooled 4 MiB buffer is returned in finally, whatever the outcome.
        var buffer = ArrayPool<byte>.Shared.Rent(4 * 1024 * 1024);
        try
        {
            var provider = _item.Drive.Provider;
            var integrity = await provider.GetIntegrityAsync(_item.Item.Path, ct);

            using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using var stream = await provider.OpenReadAsync(_item.Item.Path, ct);
            long total = 0;
            var sw = Stopwatch.StartNew();
            int read;
            while ((read = await stream.ReadAsync(buffer, ct)) > 0)
            {
                md5.AppendData(buffer, 0, read);
                sha.AppendData(buffer, 0, read);
                total += read;
                // Limits UI updates to about one every 200 ms. Example: 50 MiB read of a 200 MiB
                // object gives 25 percent; a reported size of 0 shows 100.
                if (sw.ElapsedMilliseconds > 200)
                {
                    HashProgress = integrity.Size > 0 ? total * 100.0 / integrity.Size : 100;
                    HashStatus = Loc.F("props_hash_reading", Format.Bytes(total), Format.Bytes(integrity.Size));
                    sw.Restart();
                }
            }

            // The raw MD5 bytes are kept for comparison with ContentMd5, while the hex form is
            // compared with the ETag.
            var md5Hash = md5.GetHashAndReset();
            var md5Hex = Hashes.ToHex(md5Hash);
            var sha256Hex = Hashes.ToHex(sha.GetHashAndReset());

            Entries.Add(new PropertyEntry(Loc.Get("props_md5_computed"), md5Hex));
            Entries.Add(new PropertyEntry(Loc.Get("props_sha256_computed"), sha256Hex));

            // Checks in order: a stored Content-MD5 wins; otherwise an MD5-style ETag is compared
            // only when the object has no part count; an object with a part count gets the
            // multipart message; anything else has no reference hash.
            string verdict;
            if (integrity.ContentMd5 is not null)
                verdict = Loc.Get(integrity.ContentMd5.AsSpan().SequenceEqual(md5Hash) ? "props_md5_match" : "props_md5_mismatch");
            else if (integrity.ETagIsMd5 && integrity.PartCount is null && integrity.ETag is not null)
                verdict = Loc.Get(integrity.ETag == md5Hex ? "props_etag_match" : "props_etag_mismatch");
            else if (integrity.PartCount is not null)
                verdict = Loc.Get("props_multipart");
            else
                verdict = Loc.Get("props_no_hash");

            HashProgress = 100;
            HashStatus = verdict;
        }
        catch (OperationCanceledException)
        {
            HashStatus = Loc.Get("props_hash_canceled");
        }
        catch (Exception ex)
        {
            HashStatus = Loc.F("common_error", ex.GetBaseException().Message);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
            // Cleared in every outcome, which also resets the button text to compute.
            IsHashing = false;
        }
    }

    public void Cancel() => _hashCts?.Cancel();
}
