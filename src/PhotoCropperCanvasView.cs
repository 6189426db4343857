using System;
using System.IO;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using SkiaSharp;

namespace TelroRel
{
    /// <summary>
    /// Shows a photo with a crop frame over it. The frame starts as the whole photo; two fingers
    /// make it smaller or larger around its centre, one finger moves it. CroppedBitmap cuts the
    /// framed part out of the photo with SkiaSharp.
    /// </summary>
    public class PhotoCropperCanvasView : ContentView
    {
        const float minSize = 20;
        readonly SKBitmap bitmap;
        // The crop rectangle in pixels of the photo.
        SKRect crop;
        SKRect panStart;
        readonly Border frame;

        public PhotoCropperCanvasView(SKBitmap bitmap)
        {
            this.bitmap = bitmap;
            crop = new SKRect(0, 0, bitmap.Width, bitmap.Height);
            byte[] bytes;
            using (SKData data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90))
                bytes = data.ToArray();
            Image image = new Image { Aspect = Aspect.AspectFit, Source = ImageSource.FromStream(() => new MemoryStream(bytes)) };
            frame = new Border { Stroke = Colors.White, StrokeThickness = 2, BackgroundColor = Colors.Transparent, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Start, InputTransparent = true };
            Content = new Grid { Children = { image, frame } };
            BackgroundColor = Colors.Black;

            PinchGestureRecognizer pinch = new PinchGestureRecognizer();
            pinch.PinchUpdated += (sender, e) =>
            {
                if (e.Status != GestureStatus.Running)
                    return;
                float w = Math.Clamp(crop.Width * (float)e.Scale, Math.Min(minSize, bitmap.Width), bitmap.Width);
                float h = Math.Clamp(crop.Height * (float)e.Scale, Math.Min(minSize, bitmap.Height), bitmap.Height);
                SetCrop(crop.MidX - w / 2, crop.MidY - h / 2, w, h);
            };
            GestureRecognizers.Add(pinch);
            PanGestureRecognizer pan = new PanGestureRecognizer();
            pan.PanUpdated += (sender, e) =>
            {
                if (e.StatusType == GestureStatus.Started)
                    panStart = crop;
                else if (e.StatusType == GestureStatus.Running && PixelScale() > 0)
                    SetCrop(panStart.Left + (float)(e.TotalX / PixelScale()), panStart.Top + (float)(e.TotalY / PixelScale()), panStart.Width, panStart.Height);
            };
            GestureRecognizers.Add(pan);
            SizeChanged += (sender, e) => ShowFrame();
        }

        /// <summary>
        /// The framed part of the photo as a new bitmap of the same pixel size.
        /// </summary>
        public SKBitmap CroppedBitmap
        {
            get
            {
                SKRectI rect = SKRectI.Round(crop);
                SKBitmap cropped = new SKBitmap(rect.Width, rect.Height);
                using (SKCanvas canvas = new SKCanvas(cropped))
                    canvas.DrawBitmap(bitmap, rect, new SKRect(0, 0, rect.Width, rect.Height));
                return cropped;
            }
        }

        /// <summary>
        /// Keeps the rectangle inside the photo, then redraws the frame.
        /// </summary>
        void SetCrop(float left, float top, float width, float height)
        {
            left = Math.Clamp(left, 0, bitmap.Width - width);
            top = Math.Clamp(top, 0, bitmap.Height - height);
            crop = new SKRect(left, top, left + width, top + height);
            ShowFrame();
        }

        /// <summary>
        /// Screen units per photo pixel of the photo as AspectFit shows it.
        /// </summary>
        double PixelScale()
        {
            return Math.Min(Width / bitmap.Width, Height / bitmap.Height);
        }

        void ShowFrame()
        {
            double scale = PixelScale();
            if (scale <= 0)
                return;
            // AspectFit centres the photo, leaving bars on two sides.
            frame.TranslationX = (Width - bitmap.Width * scale) / 2 + crop.Left * scale;
            frame.TranslationY = (Height - bitmap.Height * scale) / 2 + crop.Top * scale;
            frame.WidthRequest = crop.Width * scale;
            frame.HeightRequest = crop.Height * scale;
        }
    }
}
