/*
 * Drives the launcher window from load to play. On load it downloads each game file that
 * PatchFinder reports into a side file, verifies it and moves it over the old copy, then ensures
 * the x86 Visual C++ runtime before enabling Play. Status and detail text follow each step, and
 * any failure is reported according to the phase it happened in. Play starts the game from the
 * launcher's own folder and closes the window.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace PrireNex;

public partial class MainWindow : Window
{
    // The per-user folder under LocalApplicationData carries the same name.
    private const string GameExecutableName = "DraraVan.exe";
    /// <summary>
    /// Game files are patched in the launcher's base directory, next to the launcher executable.
    /// </summary>
    private static readonly string GameFolder = AppContext.BaseDirectory;

    public MainWindow()
    {
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Becomes true once every file is patched, so the catch can tell a runtime failure from a
        // patch failure; only the runtime case adds the probe's report lines.
        var runtimeStep = false;
        try
        {
            var (filesToPatch, _) = await PatchFinder.FindFilesToPatchAsync(GameFolder);
            for (var index = 0; index < filesToPatch.Count; index++)
            {
                var file = filesToPatch[index];
                StatusText.Text = $"Updating game files ({index + 1} of {filesToPatch.Count})";
                DetailText.Text = file.Entry.Path;
                var targetPath = Path.Combine(GameFolder, file.Entry.Path);
                // Entries can sit in subfolders that do not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
                var downloadPath = targetPath + ".download";
                // Whitespace and trailing slashes are trimmed off the base before one slash joins
                // it to the entry path, so base "files/" with entry "data/a.pak" gives
                // "files/data/a.pak".
                await SelfUpdater.DownloadVerifiedFileAsync(
                    new Uri(file.BaseUrl.Trim().TrimEnd('/') + "/" + file.Entry.Path),
                    downloadPath,
                    file.Entry.Size,
                    file.Entry.Sha256,
                    CancellationToken.None);
                // The overwrite happens only after the download verified; a failed download
                // deletes its side file and throws, which leaves the old copy in place.
                File.Move(downloadPath, targetPath, true);
            }

            runtimeStep = true;
            // Created on the UI thread, so reports are posted back to it and the handler may set
            // the text blocks.
            var progress = new Progress<PrerequisiteInstallProgress>(report =>
            {
                StatusText.Text = report.Status;
                DetailText.Text = report.Detail;
            });
            var result = await PrerequisiteInstaller.EnsureVisualCppX86RuntimeAsync(progress, CancellationToken.None);
            StatusText.Text = "Ready to play";
            DetailText.Text = result.Message;
            PlayButton.IsEnabled = true;
        }
        catch (Exception exception)
        {
            StatusText.Text = runtimeStep ? "Installing a required component failed" : "Updating the game failed";
            DetailText.Text = runtimeStep
                ? string.Join(Environment.NewLine, PrerequisiteInstaller.GetVisualCppX86RuntimeProbe().ToReportLines().Prepend(exception.Message))
                : exception.Message;
        }
    }

    private void OnPlayClick(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo(Path.Combine(GameFolder, GameExecutableName))
        {
            WorkingDirectory = GameFolder,
            UseShellExecute = true
        });
        // The window closes right after the start and never waits for the game.
        Close();
    }
}
