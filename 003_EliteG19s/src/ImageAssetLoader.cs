/*
 * Maps image identifiers to files in the Images folder beside the application and opens or loads
 * them from disk. An identifier can be an absolute path, a path under Images, a dotted
 * resource-style name or a bare relative name. ResolvePath does the mapping, and OpenRead and
 * LoadBitmap build on it, returning null when the file is absent. FindPath searches the folder
 * tree by name when the exact file is not known.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;

namespace EliteG19s
{
    public static class ImageAssetLoader
    {
        private const string ImageResourcePrefix = "EliteG19s.Images.";

        public static string ImagesDirectory
        {
            get
            {
                // Based on the application base directory, not the current working directory.
                return Path.Combine(AppContext.BaseDirectory, "Images");
            }
        }

        public static string ResolvePath(string imageIdentifier)
        {
            if (string.IsNullOrWhiteSpace(imageIdentifier))
            {
                return null;
            }

            if (Path.IsPathRooted(imageIdentifier))
            {
                return imageIdentifier;
            }

            // Both slash kinds become the platform separator and leading dots and separators are
            // stripped, so "./Images/x.png" starts with Images followed by a separator.
            string normalized = imageIdentifier
                .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
                .TrimStart('.', Path.DirectorySeparatorChar);

            // Already relative to the base directory, so it is not nested under Images a second
            // time.
            if (normalized.StartsWith($"Images{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
            {
                return Path.Combine(AppContext.BaseDirectory, normalized);
            }

            if (normalized.StartsWith(ImageResourcePrefix, StringComparison.OrdinalIgnoreCase))
            {
                string relativeResource = normalized.Substring(ImageResourcePrefix.Length);
                // Example: "EliteG19s.Images.services.market.png" leaves "services.market.png"
                // with three segments; the last two form market.png and the rest the folder,
                // giving Images/services/market.png. With two segments, such as logo.png, the file
                // sits directly in Images.
                string[] resourceSegments = relativeResource.Split('.');
                if (resourceSegments.Length >= 2)
                {
                    string fileName = resourceSegments[resourceSegments.Length - 2] + "." + resourceSegments[resourceSegments.Length - 1];
                    if (resourceSegments.Length == 2)
                    {
                        return Path.Combine(ImagesDirectory, fileName);
                    }

                    string folderPath = Path.Combine(resourceSegments.Take(resourceSegments.Length - 2).ToArray());
                    return Path.Combine(ImagesDirectory, folderPath, fileName);
                }
            }

            return Path.Combine(ImagesDirectory, normalized);
        }

        /// <summary>
        /// Null for a blank identifier or a missing file; otherwise the caller owns and must
        /// dispose the returned stream, which other readers may share.
        /// </summary>
        public static Stream OpenRead(string imageIdentifier)
        {
            string path = ResolvePath(imageIdentifier);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return null;
            }

            return File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        public static Bitmap LoadBitmap(string imageIdentifier)
        {
            using (Stream stream = OpenRead(imageIdentifier))
            {
                if (stream == null)
                {
                    return null;
                }

                // Copying into a new Bitmap detaches the result from the stream, which GDI+
                // otherwise needs open for the image's whole lifetime, so both usings can close
                // it.
                using (Image image = Image.FromStream(stream))
                {
                    return new Bitmap(image);
                }
            }
        }

        public static string FindPath(string nameHint, params string[] extensions)
        {
            if (string.IsNullOrWhiteSpace(nameHint) || !Directory.Exists(ImagesDirectory))
            {
                return null;
            }

            // Blank extensions are dropped and a missing dot is added, so "png" and ".png" both
            // search for name.png.
            string[] normalizedExtensions = (extensions ?? Array.Empty<string>())
                .Where(ext => !string.IsNullOrWhiteSpace(ext))
                .Select(ext => ext.StartsWith(".", StringComparison.Ordinal) ? ext : "." + ext)
                .ToArray();

            // With extensions, each is tried in the given order as an exact name in any subfolder;
            // without them, any file whose name starts with the hint matches.
            var candidates = normalizedExtensions.Length > 0
                ? normalizedExtensions.SelectMany(ext => Directory.EnumerateFiles(ImagesDirectory, nameHint + ext, SearchOption.AllDirectories))
                : Directory.EnumerateFiles(ImagesDirectory, nameHint + "*", SearchOption.AllDirectories);

            string found = candidates.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(found))
            {
                return found;
            }

            // Last resort: the first file below Images whose name contains the hint, ignoring
            // case, or null if there is none.
            return Directory.EnumerateFiles(ImagesDirectory, "*", SearchOption.AllDirectories)
                .FirstOrDefault(path => Path.GetFileName(path).Contains(nameHint, StringComparison.OrdinalIgnoreCase));
        }
    }
}
