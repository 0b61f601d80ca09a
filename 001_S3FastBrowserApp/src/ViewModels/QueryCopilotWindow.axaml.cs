using System.CodeDom.Compiler;
using Avalonia.Controls;
using S3FastBrowser.Core.Localization;
using S3FastBrowser.Core.Query;
using Avalonia.Media;
using Avalonia.Threading;

namespace S3FastBrowser.App.ViewModels;

/// <summary>
/// Callbacks the copilot window uses to open settings and to ask the user to confirm disclosure
/// before it continues.
/// </summary>
public sealed record QueryCopilotHost(
    Func<Task> OpenSettings,
    Func<Task<bool>> ConfirmDisclosure);
