/*
 * Previews the selected file item: each ShowAsync call cancels the load of the call before it,
 * resets the pane and sets the title and a type, size and date line. Then, for images up to 25 MiB
 * or for text files, it reads the file's leading bytes from the drive's provider. Images are
 * decoded on the thread pool to a width of 1200 pixels, and text is decoded as UTF-8, capped at
 * 256 KiB, with a note added when the file is longer.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using S3FastBrowser.App.Services;
using S3FastBrowser.Core.Localization;
using S3FastBrowser.Core.Util;

namespace S3FastBrowser.App.ViewModels;

public sealed partial class PreviewViewModel : ObservableObject
{
    private const long MaxImageBytes = 25L * 1024 * 1024;
    private const int MaxTextBytes = 256 * 1024;

    /// <summary>
    /// Token source of the latest ShowAsync call; each call cancels the previous one and replaces
    /// it, which is how a newer selection stops an older load.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty] private string _title = Loc.Get("preview_select");
    [ObservableProperty] private string _info = string.Empty;
    [ObservableProperty] private Bitmap? _image;
    [ObservableProperty] private string? _text;
    [ObservableProperty] private bool _isLoading;

    public async Task ShowAsync(FileItemViewModel? item)
    {
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        Image = null;
        Text = null;
        IsLoading = false;

        if (item is null)
        {
            Title = Loc.Get("preview_select");
            Info = string.Empty;
            return;
        }

        Title = item.Name;
        Info = item.IsDirectory
            ? item.TypeText
            : $"{item.TypeText} · {item.SizeText} · {item.ModifiedText}";

        if (item.IsDirectory) return;

        // An image larger than MaxImageBytes is not previewed as an image, and unless its name
        // also counts as text it ends as unavailable.
        var isImage = MimeTypes.IsImage(item.Name) && item.Item.Size <= MaxImageBytes;
        var isText = MimeTypes.IsText(item.Name);

        if (!isImage && !isText)
        {
            Text = null;
            Info += "\n\n" + Loc.Get("preview_unavailable");
            return;
        }

        try
        {
            // Waits 150 ms first, so a selection replaced within that time is cancelled before any
            // read starts or the spinner shows.
            await Task.Delay(150, ct);
            IsLoading = true;
            // Reads at most the cap for the kind: a 1,000,000-byte text file gives min(1000000,
            // 262144) = 262144 bytes, and the truncation note is appended below.
            int length = (int)Math.Min(item.Item.Size, isImage ? MaxImageBytes : MaxTextBytes);
            var buffer = new byte[length];
            await item.Drive.Provider.ReadRangeAsync(item.Item.Path, 0, buffer, null, ct);
            if (ct.IsCancellationRequested) return;

            if (isImage)
            {
                var image = await Task.Run(() =>
                {
                    using var ms = new MemoryStream(buffer);
                    return Bitmap.DecodeToWidth(ms, 1200);
                }, ct);
                // A selection made while the image was decoding keeps its own preview.
                if (ct.IsCancellationRequested) return;
                Image = image;
            }
            else
            {
                var content = System.Text.Encoding.UTF8.GetString(buffer);
                Text = item.Item.Size > MaxTextBytes
                    ? content + "\n\n" + Loc.F("preview_truncated", Format.Bytes(MaxTextBytes))
                    : content;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Info += "\n\n" + Loc.F("preview_failed", ex.GetBaseException().Message);
        }
        finally
        {
            // A cancelled load leaves the spinner to the call that replaced it, which cleared it
            // and sets it again only for its own load.
            if (!ct.IsCancellationRequested) IsLoading = false;
        }
    }
}
