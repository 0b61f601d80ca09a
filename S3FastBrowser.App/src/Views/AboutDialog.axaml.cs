using System.Diagnostics.CodeAnalysis;
using System.Reflection;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

using S3FastBrowser.App.Services;
using S3FastBrowser.Core.Config;
using S3FastBrowser.Core.Localization;

namespace S3FastBrowser.App.Views;

public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        // Must run first so the named controls exist before their text is set.
        InitializeComponent();

        var asm = typeof(AboutDialog).Assembly;
        var v = asm.GetName().Version?.ToString(3) ?? "1.0.0";
        VersionText.Text   = Loc.F("about_version_fmt", v);
        VersionValue.Text  = v;
        SystemValue.Text   = $"{System.Runtime.InteropServices.RuntimeInformation.OSDescription} ({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})";
        RuntimeValue.Text  = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
        DataDirValue.Text  = AppPaths.DataDirectory;
        var company = asm.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "ZaldeRo";
        CopyrightText.Text = $"© {System.DateTime.Now.Year} {company}. {Loc.Get("about_rights")}";

        OpenDataDirButton.Click += (_, _) => ShellHelper.Open(AppPaths.DataDirectory);
        CloseButton.Click += (_, _) => Close();
        CheckUpdatesButton.Click += (_, _) =>
        {
            // Set before Close so the flag is already true when the dialog reports closing.
            CheckUpdatesRequested = true;
            Close();
        };
    }

    /// <summary>Definido quando o usuário clica em "Verificar atualizações".</summary>
    public bool CheckUpdatesRequested { get; private set; }
}
