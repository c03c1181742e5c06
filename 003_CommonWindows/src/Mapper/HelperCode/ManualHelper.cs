/*
 * Opens the user manual from "../m/", resolved against the current directory, downloading it first
 * when needed. OpenManual checks the known filenames, ordered oldest to newest, against the disk
 * and asks the user before downloading the newest. It then opens the newest file found.
 * downloadManual streams the file under the busy indicator's cancellation token and falls back to
 * a folder the user picks when "../m/" can't be created. On failure it deletes the partial file
 * and hands the URL to the shell instead.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Linq;
using CommonLib;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Diagnostics;
using NGettext.Wpf;
using System.Windows.Controls;
using System.Windows.Threading;
using CommonLib.HelperCode;
using System.Net.Http;
using System.Threading;
using Ookii.Dialogs.Wpf;

namespace Mapper.HelperCode;

public static class ManualHelper
{
    public static async Task OpenManual(string fileSize, string url, string[] knownFilenames, string fileType, string downloadWebSite, BusyStatus busy)
    {
        // The last entry is taken as the newest edition, so the array must not be empty or Last
        // throws.
        string filename = knownFilenames.Last();
        // No edition is on disk at all. Declining the prompt ends here, and nothing is opened.
        if (!knownFilenames.Any(k => File.Exists("../m/" + k)))
        {
            if (MessageBoxHelper.Show(Translation._("We need to download the {0} ({1}). Would you like to proceed?", fileType, fileSize) + Environment.NewLine
                + Translation._("(You can also download it on {0})", downloadWebSite), "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                await downloadManual(url, "../m/" + filename, fileType, downloadWebSite, busy);

                // If the download went to a folder the user picked, this finds nothing under ../m.
                // In that case downloadManual has already opened the file itself.
                openLatestManual(knownFilenames);
            }
        }
        else if (!File.Exists("../m/" + filename))
        {
            if (MessageBoxHelper.Show(Translation._("There's a newer edition of the {0} that better applies to the installed program. Would you like to download it? ({1}) If not, we'll just use the older {0} that's already downloaded.", fileType, fileSize), "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                await downloadManual(url, "../m/" + filename, fileType, downloadWebSite, busy);
            }
            openLatestManual(knownFilenames);
        }
        else
        {
            openLatestManual(knownFilenames);
        }
    }

    static void openLatestManual(string[] knownFilenames)
    {
        // Walks from newest to oldest and acts only on the first file that exists.
        for (int i = knownFilenames.Length - 1; i >= 0; i--)
        {
            var file = @"..\m\" + knownFilenames[i];
            if (File.Exists(file))
            {
                try
                {
                    // Process.Start with a document path opens it in the program the shell
                    // associates with its type.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(@file) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Telemetry.TrackException(ex, false);
                    MessageBoxHelper.ShowNonblocking("There was an error opening the file. Deleting in case it was a bad file. Press the button to re-download.", "", MessageBoxButton.OK);
                    // The file goes to the recycle bin, so the next OpenManual call treats it as
                    // missing and offers the download again. Older editions are not tried.
                    FileHelpers.DeleteUsingRecycleBin(file);
                }
                // Breaking here means at most one file is tried, even when opening it failed.
                break;
            }
        }
    }

    public static async Task downloadManual(string url, string filename, string fileType, string downloadWebSite, BusyStatus busy)
    {
        // The same file on the web site's stand-in when one is set.
        url = WebHelpers.UseLiveOrDebug(url, url);
        ServicePointManager.Expect100Continue = true;
        // These ServicePointManager settings are process-wide, and on .NET Framework they also
        // govern HttpClient. They stay in effect after this method returns.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12;

        using (busy.Start(Translation._("Downloading file"), true))
        {
            CancellationToken cancellationToken = busy.CancellationToken;
            // The dialog is created before the try so its SelectedPath can still be read after the
            // download. That value decides whether this method opens the file itself.
            VistaFolderBrowserDialog folderBrowserDialog = new VistaFolderBrowserDialog()
            {
                Description = Translation._("We failed to make directory to save a {0}.", fileType) + Environment.NewLine + Translation._("Please select directory you want to save it."),
                ShowNewFolderButton = true,
                UseDescriptionForTitle = true
            };
            try
            {
                try
                {
                    // CreateDirectory succeeds when the folder already exists. Only
                    // UnauthorizedAccessException leads to the folder prompt; other errors go to
                    // the outer handlers.
                    Directory.CreateDirectory("../m/");
                }
                catch (UnauthorizedAccessException ex)
                {
                    Telemetry.TrackException(ex, true);
                    // then when dir creation fails, show the input folder window and save there
                    folderBrowserDialog.ShowDialog();
                    if (folderBrowserDialog.SelectedPath != "")
                    {
                        var saveFilename = Path.GetFileName(filename);
                        filename = Path.Combine(folderBrowserDialog.SelectedPath, saveFilename);
                    }
                    else
                    {
                        // Cancelling the folder dialog abandons the download without the browser
                        // fallback.
                        return;
                    }
                }

                using (var client = new HttpClient())
                {
                    // GetAsync reads the whole response body into memory before returning, and
                    // ReadAsStreamAsync then reads from that buffer.
                    using (var response = await client.GetAsync(url, cancellationToken))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            using (var source = await response.Content.ReadAsStreamAsync())
                            using (var destination = new FileStream(filename, FileMode.Create, FileAccess.Write))
                            {
                                // 81920 is the usual CopyToAsync buffer size. The busy token can
                                // stop the copy partway, which lands in the
                                // OperationCanceledException handler.
                                await source.CopyToAsync(destination, 81920, cancellationToken);
                            }
                            // only open the file here if the user had to specify the save directory; otherwise the caller opens it
                            if (folderBrowserDialog.SelectedPath != "")
                            {
                                try
                                {
                                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(filename) { UseShellExecute = true });
                                }
                                catch (Exception ex)
                                {
                                    Telemetry.TrackException(ex, false);
                                    MessageBoxHelper.ShowNonblocking(string.Format("There was an error opening the {0}. Deleting in case it was a bad file. Press the button to re-download.", fileType), "", MessageBoxButton.OK);
                                    FileHelpers.DeleteUsingRecycleBin(filename);
                                }
                            }
                        }
                        else
                        {
                            // in case we downloaded an empty or other 'failed download'
                            Telemetry.Error("Failed to download manual", ("statusCode", response.StatusCode.ToString()), ("ReasonPhrase", response.ReasonPhrase), ("requestUrl", url));
                            MessageBoxHelper.Show(Translation._("There was an error downloading the {0}. Try going to {1} to download the latest {0}.", fileType, downloadWebSite) + Environment.NewLine + Environment.NewLine + response.ReasonPhrase + Environment.NewLine + url, "", MessageBoxButton.OK);
                            // File.Delete does not throw when the file was never created.
                            File.Delete(filename);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // A user cancel or an HttpClient timeout (TaskCanceledException derives from
                // OperationCanceledException) quietly removes the partial file.
                File.Delete(filename);
            }
            catch (IOException ex)
            {
                Telemetry.TrackException(ex, true);
                backupMethodDownloadManual(url, fileType, downloadWebSite);
                File.Delete(filename);
            }
            catch (WebException ex)
            {
                // A cancelled WebException is ignored, and its file is left alone.
                if (ex.Status != WebExceptionStatus.RequestCanceled)
                {
                    Telemetry.TrackException(ex, true);
                    backupMethodDownloadManual(url, fileType, downloadWebSite);
                    File.Delete(filename);
                }
            }
            catch (HttpRequestException ex)
            {
                Telemetry.TrackException(ex, true);
                backupMethodDownloadManual(url, fileType, downloadWebSite);
                File.Delete(filename);
            }
            catch (UnauthorizedAccessException ex)
            {
                Telemetry.TrackException(ex, true);
                backupMethodDownloadManual(url, fileType, downloadWebSite);
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex, true);
                backupMethodDownloadManual(url, fileType, downloadWebSite);
                File.Delete(filename);
            }
        }
    }

    static void backupMethodDownloadManual(string url, string fileType, string downloadWebSite)
    {
        // Provide a backup method to download that can do it in a background browser
        try
        {
            // The URL is handed to the shell's default handler, normally the browser, which can
            // download the file itself.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Telemetry.TrackException(ex, false);
            // This message appears only when even launching the URL fails.
            MessageBoxHelper.ShowNonblocking(Translation._("There was an error downloading the {0}. Try going to {1} to download the latest {0}.", fileType, downloadWebSite) + Environment.NewLine + Environment.NewLine + ex.Message, "", MessageBoxButton.OK);
        }
    }
}
