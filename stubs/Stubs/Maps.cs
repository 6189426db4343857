// Stands in for Microsoft.Maui.Controls.Maps / Microsoft.Maui.Maps (Map, Pin, MapSpan, MapHandler, UseMauiMaps)
// and for the Google Maps binding they draw on (Android.Gms.Maps: MapView, GoogleMap, markers). The markers a
// handler drew are in ((IMapHandler)map.Handler).Map.Markers once the map is ready (one dispatcher turn).
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Maps;
using Map = Microsoft.Maui.Controls.Maps.Map;

namespace Microsoft.Maui.Maps
{
    public class MapSpan
    {
        public MapSpan(Location center, double latitudeDegrees, double longitudeDegrees)
        {
            Center = center;
            // Both spans are kept as given; MAUI's MapSpan clamps them to at most 90 degrees of
            // latitude and 180 of longitude.
            LatitudeDegrees = latitudeDegrees;
            LongitudeDegrees = longitudeDegrees;
        }

        public Location Center { get; }
        public double LatitudeDegrees { get; }
        public double LongitudeDegrees { get; }
    }
}

namespace Microsoft.Maui.Controls.Maps
{
    public class Pin : Element
    {
        public static readonly BindableProperty LocationProperty = BindableProperty.Create(nameof(Location), typeof(Location), typeof(Pin));
        public static readonly BindableProperty LabelProperty = BindableProperty.Create(nameof(Label), typeof(string), typeof(Pin));
        public static readonly BindableProperty AddressProperty = BindableProperty.Create(nameof(Address), typeof(string), typeof(Pin));

        public Location Location
        {
            get => (Location)GetValue(LocationProperty);
            set => SetValue(LocationProperty, value);
        }

        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public string Address
        {
            get => (string)GetValue(AddressProperty);
            set => SetValue(AddressProperty, value);
        }
    }

    public class Map : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(Map),
            propertyChanged: (b, o, n) => ((Map)b).OnItemsSourceChanged((IEnumerable)o, (IEnumerable)n));
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(Map),
            propertyChanged: (b, o, n) => ((Map)b).RecreatePins());

        public Map(MapSpan region)
        {
            MoveToRegion(region);
            Pins.CollectionChanged += OnPinsChanged;
        }

        public ObservableCollection<Pin> Pins { get; } = new();

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public DataTemplate ItemTemplate
        {
            get => (DataTemplate)GetValue(ItemTemplateProperty);
            set => SetValue(ItemTemplateProperty, value);
        }

        public MapSpan VisibleRegion { get; private set; }

        public void MoveToRegion(MapSpan mapSpan)
        {
            // VisibleRegion takes the span at once here; in MAUI the handler sets it once the
            // platform map has moved.
            VisibleRegion = mapSpan;
            OnPropertyChanged(nameof(VisibleRegion));
        }

        void OnPinsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (Pin pin in e.OldItems ?? Array.Empty<Pin>())
                pin.Parent = null;
            foreach (Pin pin in e.NewItems ?? Array.Empty<Pin>())
                pin.Parent = this;
            Handler?.UpdateValue(nameof(Pins));
        }

        void OnItemsSourceChanged(IEnumerable oldItems, IEnumerable newItems)
        {
            if (oldItems is INotifyCollectionChanged oldNotify)
                oldNotify.CollectionChanged -= OnItemsChanged;
            if (newItems is INotifyCollectionChanged newNotify)
                newNotify.CollectionChanged += OnItemsChanged;
            RecreatePins();
        }

        void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e) => RecreatePins();

        // As MAUI does: the pins are replaced by one pin per item, made from the template.
        void RecreatePins()
        {
            Pins.Clear();
            if (ItemsSource == null || ItemTemplate == null)
                return;
            foreach (var item in ItemsSource)
            {
                var pin = (Pin)ItemTemplate.CreateContent();
                pin.BindingContext = item;
                Pins.Add(pin);
            }
        }
    }
}

namespace Microsoft.Maui.Maps.Handlers
{
    public interface IMapHandler : IViewHandler
    {
        /// <summary>The platform map, null until it is ready.</summary>
        GoogleMap Map { get; }
    }

    public class MapHandler : ViewHandler<Map, MapView>, IMapHandler
    {
        /// <summary>
        /// This mapper holds only the view mappings, so neither Pins nor any other map property is
        /// mapped here, unlike MAUI's MapHandler, which draws the pins as markers.
        /// </summary>
        public static PropertyMapper<Map, MapHandler> Mapper = new(ViewMapper);

        public MapHandler(IPropertyMapper mapper) : base(mapper ?? Mapper)
        {
        }

        public GoogleMap Map { get; private set; }

        protected override MapView CreatePlatformView() => new MapView();

        /// <summary>Asks for the platform map; Map is set once it is ready.</summary>
        protected override void ConnectHandler(MapView platformView)
        {
            base.ConnectHandler(platformView);
            platformView.GetMapAsync(new ReadyCallback(googleMap => Map = googleMap));
        }

        class ReadyCallback(Action<GoogleMap> ready) : IOnMapReadyCallback
        {
            public void OnMapReady(GoogleMap googleMap) => ready(googleMap);
        }
    }
}

namespace Microsoft.Maui.Controls.Hosting
{
    public static class MapsAppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiMaps(this MauiAppBuilder builder) =>
            builder.ConfigureMauiHandlers(handlers => handlers.AddHandler<Map, Microsoft.Maui.Maps.Handlers.MapHandler>());
    }
}

namespace Android.Gms.Maps
{
    public interface IOnMapReadyCallback
    {
        void OnMapReady(GoogleMap googleMap);
    }

    /// <summary>The map view: its GoogleMap becomes ready on the next turn of the UI thread.</summary>
    public class MapView
    {
        GoogleMap map;

        public void GetMapAsync(IOnMapReadyCallback callback)
        {
            void Ready() => callback.OnMapReady(map ??= new GoogleMap());
            var dispatcher = Dispatcher.GetForCurrentThread() ?? Microsoft.Maui.Controls.Application.Current?.Dispatcher;
            if (dispatcher == null)
                Ready();
            else
                dispatcher.Dispatch(Ready);
        }
    }

    public class GoogleMap
    {
        /// <summary>
        /// Google's GoogleMap has no list of its markers; this one keeps each added marker so it
        /// can be read back.
        /// </summary>
        public List<Marker> Markers { get; } = new();

        public Marker AddMarker(MarkerOptions options)
        {
            var marker = new Marker(options.Title, options.Snippet, options.Position, options.Icon?.ToString());
            Markers.Add(marker);
            return marker;
        }

        public void Clear() => Markers.Clear();
    }
}

namespace Android.Gms.Maps.Model
{
    public record LatLng(double Latitude, double Longitude);

    /// <summary>A marker image; Name is the image it was made from (e.g. the file name).</summary>
    public class BitmapDescriptor(string name)
    {
        public override string ToString() => name;
    }

    public static class BitmapDescriptorFactory
    {
        public static BitmapDescriptor FromAsset(string assetName) => new(assetName);
    }

    public class MarkerOptions
    {
        public string Title { get; private set; }
        public string Snippet { get; private set; }
        public LatLng Position { get; private set; }
        public BitmapDescriptor Icon { get; private set; }

        public MarkerOptions SetTitle(string title) { Title = title; return this; }
        public MarkerOptions SetSnippet(string snippet) { Snippet = snippet; return this; }
        public MarkerOptions SetPosition(LatLng position) { Position = position; return this; }
        public MarkerOptions SetIcon(BitmapDescriptor icon) { Icon = icon; return this; }
    }

    public record Marker(string Title, string Snippet, LatLng Position, string Icon)
    {
        public override string ToString() =>
            FormattableString.Invariant($"pin: {Title} @{Position?.Latitude},{Position?.Longitude}") + (Icon == null ? "" : $" [{Icon}]");
    }
}
