using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace EliteG19s.Music
{
	public static class TagLibHelpers
	{

		/// <summary>
		/// Tries the chapter's own text subframes, then TIT2 of table-of-contents entries naming
		/// the chapter, then the chapter id, then an index label; returns null if none gives text.
		/// </summary>
		public static string? ExtractChapterTitle(TagLib.Id3v2.ChapterFrame chapter, TagLib.Id3v2.Tag? id3Tag = null, int? index = null)
		{
			try
			{
				if (chapter == null)
					return null;

				// 1. Try chapter subframes for TIT2 and common fallback frames
				if (chapter.SubFrames != null)
				{
					// Prefer TIT2 specifically
					var tit2 = chapter.SubFrames.OfType<TagLib.Id3v2.TextInformationFrame>()
						.FirstOrDefault(f => string.Equals(f.FrameId.ToString(), "TIT2", System.StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(f.ToString()));
					// Frames with empty text are skipped at every step, so an empty TIT2 falls
					// through to the next frame ids.
					if (tit2 != null) return tit2.ToString();

					// Then TIT1, TPE1, TALB, TXXX
					foreach (var id in new[] { "TIT1", "TPE1", "TALB", "TXXX" })
					{
						var f = chapter.SubFrames.OfType<TagLib.Id3v2.TextInformationFrame>()
							.FirstOrDefault(tf => string.Equals(tf.FrameId.ToString(), id, System.StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(tf.ToString()));
						if (f != null) return f.ToString();
					}

					// Then any TextInformationFrame regardless of id
					var any = chapter.SubFrames.OfType<TagLib.Id3v2.TextInformationFrame>().FirstOrDefault(tf => !string.IsNullOrEmpty(tf.ToString()));
					if (any != null) return any.ToString();
				}

				// 2. Try table-of-contents frames that reference this chapter id
				if (id3Tag != null && !string.IsNullOrEmpty(chapter.Id))
				{
					var toc = id3Tag.GetFrames().OfType<TagLib.Id3v2.TableOfContentsFrame>();
					foreach (var entry in toc)
					{
						// Only table-of-contents frames listing this chapter's id are consulted,
						// and only their TIT2 counts here.
						if (entry.ChapterIds != null && entry.ChapterIds.Contains(chapter.Id))
						{
							var tocTit2 = entry.SubFrames?.OfType<TagLib.Id3v2.TextInformationFrame>()
								.FirstOrDefault(tf => string.Equals(tf.FrameId.ToString(), "TIT2", System.StringComparison.OrdinalIgnoreCase));
							if (tocTit2 != null && !string.IsNullOrEmpty(tocTit2.ToString())) return tocTit2.ToString();
						}
					}
				}

				// 3. Fall back to the chapter id/index
				if (!string.IsNullOrEmpty(chapter.Id)) return chapter.Id;
				// The index is zero-based: index 0 yields "Chapter 1".
				if (index.HasValue) return $"Chapter {index.Value + 1}";

				return null;
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.TraceInformation(e.ToString());
				return null;
			}
		}

		// Extract artwork as a System.Drawing.Bitmap. Prefer attachments described as "cover",
		// fall back to any attachment frames in the chapter. Caller is responsible for disposing the returned Bitmap.
		public static System.Drawing.Bitmap? ExtractChapterArtwork(TagLib.Id3v2.ChapterFrame chapter)
		{
			try
			{
				if (chapter?.SubFrames == null)
					return null;

				var pics = chapter.SubFrames.OfType<TagLib.Id3v2.AttachmentFrame>().ToList();
				if (pics == null || pics.Count == 0)
					return null;

				// Prefer 'cover' description, then the first attachment
				TagLib.Id3v2.AttachmentFrame? chosen = null;
				

				// The "cover" match ignores case; with no match the first attachment is used.
				chosen = pics?.FirstOrDefault(p => p.Description?.Equals("cover", StringComparison.OrdinalIgnoreCase) == true);
				if (chosen == null)
					chosen = pics?.FirstOrDefault();

				if (chosen == null)
					return null;

				var data = chosen.Data?.Data;
				if (data == null || data.Length == 0)
					return null;

				using var ms = new MemoryStream(data);
				// The decoded image is tied to the stream, which is disposed on return, so a
				// detached copy is made below.
				using var orig = new System.Drawing.Bitmap(ms);
				// Return a copy which is independent of the underlying stream
				return new System.Drawing.Bitmap(orig);
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.TraceInformation(e.ToString());
				return null;
			}
		}

		// Extract a URL payload from a chapter's UrlLinkFrame or a TXXX subframe that looks like a URL.
		public static string? ExtractChapterUrl(TagLib.Id3v2.ChapterFrame chapter)
		{
			try
			{
				if (chapter?.SubFrames == null)
					return null;

				// UrlLinkFrame subframe
				var urlLink = chapter.SubFrames.OfType<TagLib.Id3v2.UrlLinkFrame>().FirstOrDefault();
				var url = urlLink?.Text?.FirstOrDefault();
				if (!string.IsNullOrEmpty(url))
					return url;


				// TXXX often carries arbitrary values; check if it's a valid URI
				var txxx = chapter.SubFrames.OfType<TagLib.Id3v2.TextInformationFrame>()
					.Where(f => f.FrameId.ToString() == "TXXX")
					.SelectMany(f => f.Text ?? Array.Empty<string>())
					.FirstOrDefault(t => System.Uri.IsWellFormedUriString(t, UriKind.Absolute));
				if (txxx != null)
					return txxx;

				return null;
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.TraceInformation(e.ToString());
				return null;
			}
		}

		// Save a Bitmap into the provided cache folder using a SHA1 hash filename. Returns the full path to the file, or null on error.
		public static string? SaveBitmapToCache(System.Drawing.Bitmap bmp, string cacheFolder, string? fileNameHint = null)
		{
			try
			{
				if (bmp == null)
					return null;

				Directory.CreateDirectory(cacheFolder);

				// Encode to memory first so we can hash stable bytes
				using var ms = new MemoryStream();
				// Re-encoding as JPEG means the hash covers the encoded output, so pixel-identical
				// bitmaps map to one cache file and repeat saves reuse it.
				bmp.Save(ms, ImageFormat.Jpeg);
				var bytes = ms.ToArray();
				using var sha1 = SHA1.Create();
				var hash = BitConverter.ToString(sha1.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
				// Optionally include a sanitized hint prefix to help humans but still ensure filenames are safe
				var prefix = string.Empty;
				if (!string.IsNullOrEmpty(fileNameHint))
				{
					// sanitize hint: replace invalid file name chars with '_'
					var invalid = Path.GetInvalidFileNameChars();
					// Every invalid file name character becomes '_', so a hint such as "a/b" gives
					// the prefix "a_b-".
					foreach (var c in invalid) fileNameHint = fileNameHint.Replace(c, '_');
					prefix = fileNameHint + "-";
				}

				var fileName = prefix + hash + ".jpg";
				var full = Path.Combine(cacheFolder, fileName);

				// An existing file with this name holds the same hashed bytes, so it is kept and
				// its path returned without rewriting.
				if (!File.Exists(full))
				{
					File.WriteAllBytes(full, bytes);
				}

				return full;
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.TraceInformation(e.ToString());
				return null;
			}
		}
	}
}
