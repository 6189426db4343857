using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace TelroRel
{
    /// <summary>
    /// An image that takes the full width it is given and a height that keeps the picture's
    /// aspect ratio, so list rows grow with the picture instead of cutting or shrinking it.
    /// </summary>
    public class ImageFit : Image
    {
        protected override Size MeasureOverride(double widthConstraint, double heightConstraint)
        {
            Size size = base.MeasureOverride(widthConstraint, heightConstraint);
            // Without a known width or picture size the plain measurement stays.
            if (size.Width <= 0 || double.IsInfinity(widthConstraint) || double.IsNaN(widthConstraint))
                return size;
            return new Size(widthConstraint, widthConstraint * size.Height / size.Width);
        }
    }
}
