/*
 * Checks, under the default culture and under fr-FR, that each Bitmap property of ImageResources
 * whose name ends in a WxH segment loads at that width and height.
 */
namespace CYREMEX.Resources
{
  using System.Drawing;
  using System.Globalization;
  using System.Linq;
  using Xunit;

  public class ImageResourcesTests
  {
    [Theory]
    [InlineData(null)]
    [InlineData("fr-FR")]
    public void EveryImageLoadsAtTheSizeItsNameGives(string culture)
    {
      ImageResources.Culture = culture == null ? null : new CultureInfo(culture);
      foreach (var property in typeof(ImageResources).GetProperties().Where(p => p.PropertyType == typeof(Bitmap)))
      {
        var size = ((Bitmap)property.GetValue(null)).Size;
        // For example, Logo_32x24 yields 32 and 24; a last segment without exactly one x is
        // skipped.
        var named = property.Name.Split('_').Last().Split('x');
        if (named.Length == 2)
        {
          Assert.Equal(new Size(int.Parse(named[0]), int.Parse(named[1])), size);
        }
      }
      Assert.Equal(16, ImageResources.CYREMEX.Width);
    }
  }
}
