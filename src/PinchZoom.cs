using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace TelroRel
{
    /// <summary>
    /// Holds one view that can be zoomed with two fingers (1x to 5x) and moved with one finger
    /// while zoomed. The content never leaves a gap at the edges.
    /// </summary>
    public class PinchZoom : ContentView
    {
        const double maxScale = 5;
        double panStartX, panStartY;

        public PinchZoom()
        {
            PinchGestureRecognizer pinch = new PinchGestureRecognizer();
            pinch.PinchUpdated += OnPinchUpdated;
            GestureRecognizers.Add(pinch);
            PanGestureRecognizer pan = new PanGestureRecognizer();
            pan.PanUpdated += OnPanUpdated;
            GestureRecognizers.Add(pan);
        }

        void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            if (Content == null || e.Status != GestureStatus.Running)
                return;
            // The content scales from its top left corner; the translation keeps the point under
            // the fingers in place. e.Scale is the change since the last update.
            Content.AnchorX = 0;
            Content.AnchorY = 0;
            double scale = Content.Scale;
            double newScale = Math.Clamp(scale * e.Scale, 1, maxScale);
            double originX = e.ScaleOrigin.X * Width;
            double originY = e.ScaleOrigin.Y * Height;
            Content.Scale = newScale;
            Move(originX - newScale / scale * (originX - Content.TranslationX), originY - newScale / scale * (originY - Content.TranslationY));
        }

        void OnPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            if (Content == null)
                return;
            if (e.StatusType == GestureStatus.Started)
            {
                panStartX = Content.TranslationX;
                panStartY = Content.TranslationY;
            }
            else if (e.StatusType == GestureStatus.Running)
                Move(panStartX + e.TotalX, panStartY + e.TotalY);
        }

        /// <summary>
        /// At scale 1 the content sits at 0,0; zoomed it may move until its edge meets the edge of
        /// the view.
        /// </summary>
        void Move(double x, double y)
        {
            double scale = Content.Scale;
            Content.TranslationX = Math.Clamp(x, Math.Min(0, Content.Width * (1 - scale)), 0);
            Content.TranslationY = Math.Clamp(y, Math.Min(0, Content.Height * (1 - scale)), 0);
        }
    }
}
