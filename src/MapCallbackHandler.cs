/*
 * Android map-ready callback that has the given map handler apply its Pins mapping again once the
 * GoogleMap exists.
 */
using Android.Gms.Maps;
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Maps.Handlers;

namespace TelroRel;

internal class MapCallbackHandler : Java.Lang.Object, IOnMapReadyCallback
{
    private readonly IMapHandler mapHandler;

    public MapCallbackHandler(IMapHandler mapHandler)
    {
        this.mapHandler = mapHandler;
    }

    public void OnMapReady(GoogleMap googleMap)
    {
        mapHandler.UpdateValue(nameof(Microsoft.Maui.Controls.Maps.Map.Pins));
    }
}
