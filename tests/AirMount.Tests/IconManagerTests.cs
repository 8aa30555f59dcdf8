/*
 * Feeds IconManager a thumbnail that cannot be decoded, expecting no icon path and nothing stored
 * for the identifier, then a valid image at the same path, expecting a 256 by 256 icon file.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Elbenix.AirMount;
using Xunit;

namespace AirMount.Tests
{
	public class IconManagerTests
	{
		[Fact]
		public void AThumbnailThatCannotBeDecodedLeavesNoIconAndALaterOneBuildsIt()
		{
			var icons = new IconManager(Guid.NewGuid().ToString());
			var thumbnail = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
			try
			{
				File.WriteAllText(thumbnail, "not an image");
				Assert.Null(icons.CreateIconFromFilePath(thumbnail, "IMG_0001"));
				Assert.Null(icons.IconForIdentifier("IMG_0001"));

				// A 40 by 20 source shows the icon still comes out square.
				using (var image = new Bitmap(40, 20))
					image.Save(thumbnail, ImageFormat.Png);
				var iconPath = icons.CreateIconFromFilePath(thumbnail, "IMG_0001");
				using (var icon = Image.FromFile(iconPath))
					Assert.Equal(new Size(256, 256), icon.Size);
			}
			finally
			{
				File.Delete(thumbnail);
			}
		}
	}
}
