/*
 * Downloads an update installer over HTTP into a temp file while the dialog shows percentage
 * progress, then renames the file to .msi. The download starts from the form's Load handler, and
 * the form closes itself when it ends. Callers read DialogResult for the outcome and InstallerPath
 * for the file.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;

namespace EliteG19s.Windows;

public partial class DownloadingUpdateForm : Form
{
    private readonly string downloadUrl;
    private readonly string version;

    /// <summary>
    /// One client is created in the static constructor and shared by every instance of the form.
    /// </summary>
    private static readonly HttpClient httpClient;

    static DownloadingUpdateForm()
    {
        httpClient = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        })
        {
            Timeout = TimeSpan.FromMinutes(10)
        };
    }

    /// <summary>
    /// Set only when the file was downloaded and renamed successfully; otherwise it stays null.
    /// </summary>
    public string InstallerPath { get; private set; }

    public DownloadingUpdateForm(string version, string downloadUrl)
    {
        InitializeComponent();
        this.version = version;
        this.downloadUrl = downloadUrl;

        // Any exception while loading the images is swallowed so the dialog still opens.
        try
        {
            var uncheckedImage = ImageAssetLoader.LoadBitmap("EliteG19s.Images.elite-check-false.png");
            if (uncheckedImage != null)
                imgsCheckboxes.Images.Add(uncheckedImage);
            var checkedImage = ImageAssetLoader.LoadBitmap("EliteG19s.Images.elite-check-true.png");
            if (checkedImage != null)
                imgsCheckboxes.Images.Add(checkedImage);
            imgLogo.Image = ImageAssetLoader.LoadBitmap("EliteG19s.Images.EliteLogo-32-orange.png");
        }
        catch { }
    }

    private async void Form_Load(object sender, EventArgs e)
    {
        label1.Text = $"Downloading version {version}";

        // GetTempFileName creates an empty file, so the length check below can tell an empty
        // download from a real one.
        var tempFile = Path.GetTempFileName();
        try
        {
            // Progress<int> is created here on the UI thread and posts its callbacks back to it,
            // so progress.Value can be set even though the download continues with
            // ConfigureAwait(false).
            await DownloadFileAsync(new Uri(downloadUrl), tempFile, new Progress<int>(p => progress.Value = p));

            if (File.Exists(tempFile) && new FileInfo(tempFile).Length > 0)
            {
                // rename .tmp to .msi for proper installer execution
                var newTempFile = Path.ChangeExtension(tempFile, ".msi");
                try
                {
                    // File.Move throws if the destination already exists, so any leftover .msi
                    // with the same name is removed first.
                    if (File.Exists(newTempFile)) File.Delete(newTempFile);
                    File.Move(tempFile, newTempFile);
                    InstallerPath = newTempFile;
                    DialogResult = DialogResult.OK;
                }
                catch (Exception ex)
                {
                    Trace.TraceError($"Error renaming installer file: {ex.Message}");
                    DialogResult = DialogResult.Abort;
                }
            }
            else
            {
                DialogResult = DialogResult.Abort;
            }
        }
        catch (Exception ex)
        {
            Trace.TraceError("Error downloading update");
            Trace.TraceError(ex.StackTrace);
            DialogResult = DialogResult.Abort;
        }
        finally
        {
            // Runs on success and on every failure path, so the dialog always closes with the
            // DialogResult set above.
            Close();
        }
    }

    private async Task DownloadFileAsync(Uri uri, string destinationFilePath, IProgress<int> progress)
    {
        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed to
        // disk instead of buffered in memory.
        using var response = await httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        var contentLength = response.Content.Headers.ContentLength;
        using var contentStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var fileStream = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

        var buffer = new byte[8192];
        long totalRead = 0;
        int read;

        while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
        {
            await fileStream.WriteAsync(buffer, 0, read).ConfigureAwait(false);
            totalRead += read;

            // Without a positive Content-Length, no progress is reported. Example: 40960 of 81920
            // bytes gives 4096000 / 81920 = 50; the multiplication is done in long, so large files
            // do not overflow.
            if (contentLength.HasValue && contentLength.Value > 0)
            {
                var percent = (int)(totalRead * 100 / contentLength.Value);
                progress?.Report(percent);
            }
        }
    }

    private void BtnCancel_Click(object sender, EventArgs e)
    {
        DialogResult = DialogResult.Cancel;
        Close();
    }
}
