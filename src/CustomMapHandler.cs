using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Maps.Handlers;

namespace TelroRel;

/// <summary>
/// Map handler that draws each CustomPin with its own picture. Pins added before the native map
/// is ready are drawn by MapCallbackHandler once it is.
/// </summary>
public class CustomMapHandler : MapHandler
{
    public static PropertyMapper<Microsoft.Maui.Controls.Maps.Map, CustomMapHandler> CustomMapper = new(MapHandler.Mapper)
    {
        [nameof(Microsoft.Maui.Controls.Maps.Map.Pins)] = MapPins,
    };

    public CustomMapHandler() : base(CustomMapper)
    {
    }

    protected override void ConnectHandler(MapView platformView)
    {
        base.ConnectHandler(platformView);
        platformView.GetMapAsync(new MapCallbackHandler(this));
    }

    /// <summary>
    /// Replaces all markers by one per pin; nothing happens while the native map is not ready.
    /// </summary>
    public static void MapPins(CustomMapHandler handler, Microsoft.Maui.Controls.Maps.Map map)
    {
        if (handler.Map == null)
            return;
        handler.Map.Clear();
        foreach (Pin pin in map.Pins)
        {
            MarkerOptions options = new MarkerOptions().SetTitle(pin.Label).SetSnippet(pin.Address);
            if (pin.Location != null)
                options.SetPosition(new LatLng(pin.Location.Latitude, pin.Location.Longitude));
            // Only pictures from a file can become a marker icon; other pins keep the default marker.
            if (pin is CustomPin customPin && customPin.ImageSource is FileImageSource file && !string.IsNullOrEmpty(file.File))
                options.SetIcon(BitmapDescriptorFactory.FromAsset(file.File));
            handler.Map.AddMarker(options);
        }
    }
}
