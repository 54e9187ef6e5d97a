/*
 * Script-facing service that holds the current star system, station and body, and plays MP3 files.
 * UpdateFrom copies position events into these properties and keeps existing objects while ids are
 * unchanged; station and body are looked up in the held star system copy rather than taken from
 * the event. PlayFile plays a file on a background task at the audio provider's volume and can
 * block until it is done.
 */
using EDDBInfo.Models.Edsm;
using EliteG19s.Utilities;
using NAudio.Wave;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EliteG19s.Service
{
    public class LuaAPI : RemoteControl, ILuaAPI
    {
        public StarSystem StarSystem { get; private set; }
        public Station Station { get; private set; }
        public Body Body { get; private set; }  

        public LuaAPI(ScreenManager screenManager) : base(screenManager)
        {
        }

        internal void UpdateFrom(PositionUpdatedEventArgs e)
        {
            if (e.StarSystem == null)
            {
                this.StarSystem = null;
            }
            else 
            {
                // Cloned only when the id changes, so repeated events for one system keep the same
                // copy.
                if (this.StarSystem == null ||
                    this.StarSystem.Id != e.StarSystem.Id)
                {
                    this.StarSystem = e.StarSystem.Clone();
                }
            }

            if (e.Station == null)
            {
                this.Station = null;
            }
            else
            {
                if (this.Station == null ||
                    this.Station.MarketId != e.Station.MarketId)
                {
                    // Taken from the held system's Stations, so it is null when that list lacks
                    // the market id; relies on StarSystem having been set above.
                    this.Station = this.StarSystem.Stations.FirstOrDefault(s => s.MarketId == e.Station.MarketId);
                }
            }
           
            if (e.Body == null)
            {
                this.Body = null;
                return;
            }
            else
            {
                if (this.Body == null ||
                    this.Body.Id != e.Body.Id)
                {
                    this.Body = StarSystem.Bodies.FirstOrDefault(b => b.Id == e.Body.Id);
                }
            }
        }

        public void PlayFile(string path)
        {
            PlayFile(path, false);
        }

        public void PlayFile(string path, bool wait)
        {
            var t = Task.Run(() =>
            {
                var localPath = this.ScreenManager.ScriptingManager.GetLocalFile(path);
                if (!File.Exists(localPath))
                {
                    Trace.TraceWarning("Cannot find audio file " + localPath + " to play.");
                    return;
                }

                AutoResetEvent evt = new AutoResetEvent(false);
                Mp3FileReader reader = null;
                WaveOutEvent outputDevice = null;
                try
                {
                    reader = new Mp3FileReader(localPath);
                    VolumeWaveProvider16 volumeStream = new VolumeWaveProvider16(reader) { Volume = this.ScreenManager.AudioProvider.Volume };

                    // -1 selects the default wave mapper device.
                    outputDevice = new WaveOutEvent { DeviceNumber = -1 };
                    outputDevice.Init(volumeStream);
                    outputDevice.PlaybackStopped += (s, e) => { evt.Set(); };
                    outputDevice.Play();
                    // Waits for PlaybackStopped, giving up after twice the track length so a
                    // stalled device cannot hold the task forever.
                    evt.WaitOne(reader.TotalTime.Multiply(2));
                }
                finally
                {
                    outputDevice?.Dispose();
                    reader?.Dispose();
                    evt.Dispose();
                }
            });
            t.ConfigureAwait(false);
            if (wait)
            {
                // Blocks until playback ends or the app exit token is cancelled, which throws
                // OperationCanceledException; a failure inside the task surfaces here as
                // AggregateException.
                t.Wait(this.ScreenManager.ExitAppCancellationToken);
            }
        }


    }

}
