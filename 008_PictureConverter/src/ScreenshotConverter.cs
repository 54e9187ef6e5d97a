/*
 * Turns a bitmap into a JPEG in the same folder, named from the bitmap's UTC creation time plus a
 * counter. It writes optional metadata as image properties, saves at full quality and deletes the
 * bitmap. The work runs on a pool task, and any exception is traced, followed by a one-second wait
 * and another attempt, up to five in all. One PropertyItem is reused throughout: a helper fills
 * it, then SetPropertyItem copies it into the image.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Image = System.Drawing.Image;

namespace PictureConverter
{
    public class ScreenshotConverter
    {
        public static async Task<string?> Convert(string bmpPath, PictureMetadata? metadata)
        {
            var task = await Task.Run(() =>
            {
                var i = 0;
                var succeeded = false;
                string? jpegPath = null;

                // Any step that throws, such as reading, saving or deleting, costs one attempt.
                while (i < 5 && !succeeded)
                {
                    try
                    {
                        var dir = Path.GetDirectoryName(bmpPath);

                        int fileSuffixCounter = 0;
                        bool bNameFound = false;
                        string? result = null;

                        //Find free filename
                        while (bNameFound != true)
                        {
                            var bmpMetadata = File.GetCreationTimeUtc(bmpPath);
                            var prefix = bmpMetadata.ToString("yyyyMMdd_HHmmss_");
                            // The counter goes 000, 001 and so on, so if the name ending 000.jpg
                            // exists, the one ending 001.jpg is tried next.
                            result = Path.Combine(dir, $"{prefix}{fileSuffixCounter:000}");
                            jpegPath = result + ".jpg";

                            if (!File.Exists(jpegPath)) bNameFound = true;

                            // The counter also advances after a free name is found, but result
                            // already holds that name.
                            fileSuffixCounter++;
                        }

                        jpegPath = result + ".jpg";

                        using var img = Image.FromFile(bmpPath);

                        // PropertyItem has no public constructor, so it is built through
                        // reflection with non-public access allowed.
                        var propItem = (PropertyItem)Activator.CreateInstance(typeof(PropertyItem), true);

                        if (metadata?.CommanderName != null)
                        {
                            SetProperty(ref propItem, 0x13B, metadata.CommanderName);
                            img.SetPropertyItem(propItem);
                        }

                        // For example, SystemName "Sol" and BodyName "Earth" give "Sol - Earth",
                        // SystemName alone gives "Sol", and no SystemName gives "Elite: Dangerous"
                        // even when BodyName is set.
                        var galaxyLocation = metadata?.SystemName != null && metadata?.BodyName != null
                                                 ? metadata.SystemName + " - " + metadata.BodyName
                                                 : metadata?.SystemName
                                                    ?? "Elite: Dangerous";

                        SetProperty(ref propItem, 0x10E, galaxyLocation);
                        img.SetPropertyItem(propItem);

                        SetProperty(ref propItem, 0x131, "Elite G19s Companion App");
                        img.SetPropertyItem(propItem);

                        // Uses the same UTC creation time as the file name, with colons in the
                        // date part.
                        var dateString = File.GetCreationTimeUtc(bmpPath)
                            .ToString("yyyy:MM:dd HH:mm:ss");

                        SetProperty(ref propItem, 0x132, dateString);
                        img.SetPropertyItem(propItem);

                        SetProperty(ref propItem, 0x9003, dateString);
                        img.SetPropertyItem(propItem);

                        // Coordinates are written only when both are present; the sign picks the
                        // reference letter and the stored value is absolute, so -12.5 becomes "S"
                        // with 12.5.
                        if (metadata?.Latitude != null && metadata?.Longitude != null)
                        {
                            double latitude = metadata.Latitude.Value;
                            double longitude = metadata.Longitude.Value;

                            string latRef = latitude >= 0 ? "N" : "S";
                            string lonRef = longitude >= 0 ? "E" : "W";

                            propItem.Id = 0x00;
                            propItem.Type = 1;
                            propItem.Len = 4;
                            // The previous text buffer is reused when it holds at least four
                            // bytes, and Len marks only the first four as the value.
                            if (propItem.Value == null || propItem.Value.Length < 4) propItem.Value = new byte[4];
                            propItem.Value[0] = 2;
                            propItem.Value[1] = 2;
                            propItem.Value[2] = 0;
                            propItem.Value[3] = 0;
                            img.SetPropertyItem(propItem);

                            SetProperty(ref propItem, 0x01, latRef);
                            img.SetPropertyItem(propItem);

                            SetPropertyRational(ref propItem, 0x02, latitude);
                            img.SetPropertyItem(propItem);

                            SetProperty(ref propItem, 0x03, lonRef);
                            img.SetPropertyItem(propItem);

                            SetPropertyRational(ref propItem, 0x04, longitude);
                            img.SetPropertyItem(propItem);
                        }

                        // Single throws if no JPEG encoder or more than one is found, which counts
                        // as a failed attempt.
                        var encoder = ImageCodecInfo.GetImageEncoders()
                            .Single(c => c.FormatID == ImageFormat.Jpeg.Guid);

                        var encParams = new EncoderParameters(1);
                        encParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 100L);

                        img.Save(jpegPath, encoder, encParams);

                        // Image.FromFile keeps the bitmap locked until disposed, so disposal must
                        // come before the delete.
                        img.Dispose();
                        // The bitmap is deleted only after the JPEG is saved, so a failed attempt
                        // leaves the source for the retry.
                        File.Delete(bmpPath);
                        succeeded = true;
                    }
                    catch (Exception e)
                    {
                        Trace.TraceError($@"Error when converting {bmpPath} to jpeg: {e.Message}");
                        i++;
                        Task.Delay(1000).Wait();
                    }
                }

                return jpegPath;
            });

            return task;
        }

        /// <summary>
        /// Encodes the text as UTF-8 and adds a zero terminator, so "Sol" becomes four bytes with
        /// Len 4.
        /// </summary>
        private static void SetProperty(ref PropertyItem prop, int iId, string sTxt)
        {
            byte[] bTxt = Encoding.UTF8.GetBytes(sTxt);
            prop.Id = iId;
            prop.Type = 2;
            prop.Value = new byte[bTxt.Length + 1];
            Array.Copy(bTxt, prop.Value, bTxt.Length);
            prop.Value[bTxt.Length] = 0;
            prop.Len = prop.Value.Length;
        }

        /// <summary>
        /// Fills three unsigned rationals of eight bytes each. The first holds the absolute value
        /// scaled by one million over one million, and the other two hold 0/1. For example, 12.5
        /// gives 12500000/1000000, 0/1, 0/1.
        /// </summary>
        private static void SetPropertyRational(ref PropertyItem prop, int id, double value)
        {
            prop.Id = id;
            prop.Type = 5;
            prop.Value = new byte[24];
            prop.Len = 24;
            Array.Copy(BitConverter.GetBytes((UInt32)Math.Truncate(Math.Abs(value) * 1000000)), 0,
                prop.Value, 0, 4);
            Array.Copy(BitConverter.GetBytes(1000000), 0, prop.Value, 4, 4);
            prop.Value[12] = 1;
            prop.Value[20] = 1;
        }
    }
}
