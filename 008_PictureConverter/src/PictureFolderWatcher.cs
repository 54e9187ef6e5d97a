/*
 * Watches one folder for bitmap files and passes each file's full path to ScreenshotConverter,
 * with metadata fetched from the GetMetadata delegate at that moment. The constructor sets the
 * filter and path and can first convert the bitmaps already there. Start then attaches the Created
 * and Changed handlers and turns events on, and Stop turns them off again.
 */
using System;
using System.ComponentModel;
using System.IO;

namespace PictureConverter
{
    public class PictureFolderWatcher : FileSystemWatcher
    {
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string? CurrentSystemName { get; set; }

        /// <summary>Read at each conversion; the program hands in where the commander is.</summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Func<PictureMetadata?>? GetMetadata { get; set; }

        public PictureFolderWatcher(string path, bool isConvertOnStartup)
        {
            // When the folder is missing, construction stops here, leaving no filter, no path and
            // no startup pass.
            if (!Directory.Exists(path)) return;

            Filter = "*.bmp";
            NotifyFilter = NotifyFilters.FileName;

            try
            {
                // Setting Path can throw; the error is only traced and construction continues.
                Path = path;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceInformation(e.ToString());
            }

            if (isConvertOnStartup && Directory.Exists(path))
            {
                var directory = new DirectoryInfo(path);
                // The startup pass reuses the "*.bmp" Filter as its search pattern and runs before
                // any events are enabled.
                foreach (var file in directory.GetFiles(Filter))
                    Convert(file.FullName);
            }
        }

        #region Public Methods

        public void Start()
        {
            if (EnableRaisingEvents) return;

            // Removing before adding keeps a Start, Stop, Start sequence from attaching each
            // handler twice and converting every file twice.
            Created -= new FileSystemEventHandler(PictureFolderWatcher_Created);
            Changed -= new FileSystemEventHandler(PictureFolderWatcher_Changed);
            Created += new FileSystemEventHandler(PictureFolderWatcher_Created);
            Changed += new FileSystemEventHandler(PictureFolderWatcher_Changed);
            EnableRaisingEvents = true;
        }

        private void PictureFolderWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            Convert(e.FullPath);
        }

        public void Stop()
        {
            EnableRaisingEvents = false;
        }
        #endregion

        #region Private Methods

        private void PictureFolderWatcher_Created(object sender, FileSystemEventArgs e)
        {
            Convert(e.FullPath);
        }

        private void Convert(string bmpPath)
        {
            // A null delegate gives null metadata.
            ScreenshotConverter.Convert(bmpPath, GetMetadata?.Invoke());
        }

        #endregion
    }
}
