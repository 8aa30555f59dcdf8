/*
 * Creates, finds and deletes thumbnail icons for one device. Each icon is a file named by an
 * identifier, stored in a directory obtained from StorageManager at construction.
 * CreateIconFromFilePath loads a source image, turns it upright from its EXIF orientation and
 * draws it scaled onto a transparent 256 by 256 canvas. It saves the result as PNG data under an
 * .ico name. A file that fails midway is deleted, so IconForIdentifier, which reports a path only
 * when the file exists, does not hand out a half-written icon.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;

using Elbenix.AirMount.Core;
using Path = System.IO.Path;

namespace Elbenix.AirMount
{
    public class IconManager
    {
        private static NLog.Logger logger = NLog.LogManager.GetLogger("IconManager");

        /// <summary>
        /// Stored only; storagePath is resolved once from it at construction and does not change
        /// afterwards.
        /// </summary>
        private string deviceUUID;
        private string storagePath;

        public IconManager(string deviceUUID)
        {
            this.deviceUUID = deviceUUID;
            this.storagePath = StorageManager.Instance.IconsDirectoryPath(deviceUUID);
        }

        /// <summary>
        /// Returns the new icon's path, an existing icon's path unchanged, or null on any failure.
        /// The source file is only read; deleting it is left to the caller.
        /// </summary>
        public String CreateIconFromFilePath(string filePath, string identifier)
        {
            if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(identifier))
            {
                logger.Error("Failed to create icon from filepath due to path/identifier is nil");
                return null;
            }

            var reachable = System.IO.File.Exists(filePath);
            if (reachable == false)
            {
                logger.Error("Failed to create icon from filepath ({0}) due to file does not exists", filePath);
                return null;
            }

            // An icon already on disk is returned as is, so the source image is not decoded again.
            String iconPath = IconForIdentifier(identifier);
            if (!string.IsNullOrEmpty(iconPath)) return iconPath;

            // Reached only when no icon file exists at this path, so OpenWrite below starts from
            // an empty file.
            iconPath = IconPathForFileWithIdentifier(identifier);

            Image imageFromFilestream = null;
            Bitmap iconFromImage = null;
            bool partial = false;
            try
            {
                // OpenWrite creates the file before decoding starts; until the icon is saved the
                // file is empty or partial, so on an early return or exception the finally below
                // deletes it and IconForIdentifier does not report it as existing.
                using (FileStream fileStream = File.OpenWrite(iconPath))
                {
                    // Set as soon as the file is open, so every early return or exception below
                    // leaves the flag true for the finally block.
                    partial = true;
                    imageFromFilestream = RotatedImageBasedOnEXIFData(filePath);
                    if (imageFromFilestream == null)
                    {
                        logger.Error("Failed to create icon from filepath ({0}) due to image rotation error", filePath);
                        return null;
                    }

                    // The requested 256 by 256 matches the fixed canvas size inside IconFromImage.
                    iconFromImage = IconFromImage(imageFromFilestream, 256, 256);
                    if (iconFromImage == null)
                    {
                        logger.Error("Failed to create icon from filepath ({0}) due to icon from image error", filePath);
                        imageFromFilestream.Dispose();
                        return null;
                    }

                    // The data is PNG even though the path ends in .ico; partial is cleared only
                    // after Save returns.
                    iconFromImage.Save(fileStream, ImageFormat.Png);
                    partial = false;

                    iconFromImage.Dispose();
                    imageFromFilestream.Dispose();
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to create icon from file ({0}) at path ({1}) with identifier ({2}) due to {3}", filePath, iconPath, identifier, e.ToString());
                iconFromImage?.Dispose();
                imageFromFilestream?.Dispose();
                return null;
            }
            finally
            {
                // Also runs after the catch block returns, removing output left by a failed decode
                // or save.
                if (partial) File.Delete(iconPath);
            }
            return iconPath;
        }

        /// <summary>
        /// A path is returned only while the file exists on disk; a null or empty identifier gives
        /// null.
        /// </summary>
        public String IconForIdentifier(String identifier)
        {
            if (string.IsNullOrEmpty(identifier)) return null;

            var iconPath = IconPathForFileWithIdentifier(identifier);

            if (string.IsNullOrEmpty(iconPath)) return null;

            var iconExists = File.Exists(iconPath);

            if (iconExists) return iconPath;

            return null;
        }

        /// <summary>
        /// File.Delete raises no error when the file is absent, so removing an icon that was never
        /// created returns quietly.
        /// </summary>
        public void RemoveIconForIdentifier(String identifier)
        {
            if (string.IsNullOrEmpty(identifier)) return;

            var iconPath = IconPathForFileWithIdentifier(identifier);
            if (string.IsNullOrEmpty(iconPath)) return;

            File.Delete(iconPath);
        }

        /// <summary>
        /// The identifier is used verbatim as the file name; FuseNode passes its hex
        /// IconIdentifier.
        /// </summary>
        private String IconPathForFileWithIdentifier(string identifier)
        {
            if (string.IsNullOrEmpty(identifier)) return null;
			return $@"{storagePath}\{identifier}.ico";
        }

        /// <summary>
        /// Returns null when the file cannot be loaded. Image.FromFile keeps the source file open
        /// until the image is disposed, so the caller must dispose the result.
        /// </summary>
        private Image RotatedImageBasedOnEXIFData(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return null;

            Image image;

            try
            {
                image = Image.FromFile(filePath);
            }
            catch (Exception e)
            {
                logger.Error("Failed to load image from file ({0}) due to {1}", filePath, e.Message);
                return null;
            }

            if (image == null) return null;

            // 274 is the EXIF Orientation tag; an image without it is returned as loaded.
            int orientationId = 274;
            RotateFlipType rotateFlipType = RotateFlipType.RotateNoneFlipNone;

            if (image.PropertyIdList.Contains(orientationId))
            {
                PropertyItem propertyItem = image.GetPropertyItem(orientationId);

                // The first byte of the stored value is taken as the orientation code.
                rotateFlipType = GetRotateFlipTypeByExifOrientationData(propertyItem.Value[0]);

                if (rotateFlipType != RotateFlipType.RotateNoneFlipNone) image.RotateFlip(rotateFlipType);
            }

            return image;
        }

        /// <summary>
        /// Maps EXIF orientation codes 1 to 8 to the rotate and flip that bring the image upright.
        /// For example, 6 gives Rotate90FlipNone, a quarter turn clockwise. Any other code leaves
        /// the image unchanged.
        /// </summary>
        private RotateFlipType GetRotateFlipTypeByExifOrientationData(int orientation)
        {
            switch (orientation)
            {
                case 1:
                    return RotateFlipType.RotateNoneFlipNone;
                case 2:
                    return RotateFlipType.RotateNoneFlipX;
                case 3:
                    return RotateFlipType.Rotate180FlipNone;
                case 4:
                    return RotateFlipType.Rotate180FlipX;
                case 5:
                    return RotateFlipType.Rotate90FlipX;
                case 6:
                    return RotateFlipType.Rotate90FlipNone;
                case 7:
                    return RotateFlipType.Rotate270FlipX;
                case 8:
                    return RotateFlipType.Rotate270FlipNone;
                default:
                    return RotateFlipType.RotateNoneFlipNone;
            }
        }

        /// <summary>
        /// Scales the longer side to the width and keeps the aspect ratio, on a transparent square
        /// 256 canvas. For example, 1000x500 becomes 256x128 with offsetY 64, centred vertically;
        /// 500x1000 becomes 128x256 with offsetX 64, centred across. The 256 here is fixed and
        /// does not follow the width and height arguments.
        /// </summary>
        private Bitmap IconFromImage(Image inputImage, int width, int height)
        {
            float scaledWidth = width;
            float scaledHeight = height;

            float offsetX = 0;
            float offsetY = 0;

            // Landscape images are fitted to the width; square and portrait images take the else
            // branch, so 300x300 becomes 256x256 with both offsets 0.
            if (inputImage.Width > inputImage.Height)
            {
                float heightPercentage = scaledWidth / inputImage.Width;
                scaledHeight = inputImage.Height * heightPercentage;
                offsetY = (256f - scaledHeight) / 2.0f;
            }
            else
            {
                float widthPercentage = scaledHeight / inputImage.Height;
                scaledWidth = inputImage.Width * widthPercentage;
                offsetX = (256f - scaledWidth) / 2.0f;
            }

            Bitmap iconBitmap;
            try
            {
                // A failure while building or drawing the bitmap returns null; on success the
                // caller owns the bitmap and must dispose it.
                iconBitmap = new Bitmap(256, 256, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(iconBitmap))
                {
                    // Clearing to transparent keeps the margins left by the offsets see-through in
                    // the saved PNG.
                    g.Clear(Color.Transparent);

                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(inputImage, offsetX, offsetY, scaledWidth, scaledHeight);
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to create icon from image due to {0}", e.Message);
                return null;
            }

            return iconBitmap;         
        }
    }
}
