// Stands in for the smaller parts of the Android binding (Mono.Android) the app calls: Android.OS (Bundle,
// Build.VERSION), Android.Runtime, Android.Graphics, Android.Telephony, Android.Provider, Android.Manifest,
// and the resource designer (_Microsoft.Android.Resource.Designer) the app's Resource class derives from.
using SkiaSharp;

namespace Android.OS
{
    public class Bundle
    {
        readonly Dictionary<string, object> values = new();

        public void PutString(string key, string value) => values[key] = value;

        internal void Put(string key, object value) => values[key] = value;

        public object Get(string key) => values.TryGetValue(key, out var value) ? value : null;

        /// <summary>Null when the value is missing or not a string, as on Android.</summary>
        public string GetString(string key) => Get(key) as string;

        public ICollection<string> KeySet() => values.Keys;

        public bool ContainsKey(string key) => values.ContainsKey(key);

        /// <summary>
        /// Prints as "{key=value, ...}", not Android's "Bundle[{...}]".
        /// </summary>
        public override string ToString() => "{" + string.Join(", ", values.Select(v => v.Key + "=" + v.Value)) + "}";
    }

    public enum BuildVersionCodes
    {
        M = 23,
        O = 26,
        S = 31,
        Tiramisu = 33,
        VanillaIceCream = 35
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>The phone's Android level (settable to play an older phone).</summary>
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.VanillaIceCream;
        }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}

namespace Android.Graphics
{
    public readonly struct Color
    {
        readonly int argb;

        public Color(int argb)
        {
            this.argb = argb;
        }

        public static implicit operator int(Color color) => color.argb;

        public override string ToString() => $"#{argb:X8}";
    }

    public class Bitmap
    {
        public int Width { get; init; }
        public int Height { get; init; }
    }

    public static class BitmapFactory
    {
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            using var decoded = SKBitmap.Decode(data[offset..(offset + length)]);
            // The result carries only the decoded width and height, no pixels; undecodable bytes
            // give null, as on Android.
            return decoded == null ? null : new Bitmap { Width = decoded.Width, Height = decoded.Height };
        }
    }
}

namespace Android.Telephony
{
    public enum PhoneType
    {
        None = 0,
        Gsm = 1
    }

    public class TelephonyManager
    {
        /// <summary>The phone's radio; None plays a tablet without telephony.</summary>
        public static PhoneType Radio = PhoneType.Gsm;

        public static TelephonyManager FromContext(Android.Content.Context context) => new();

        public PhoneType PhoneType => Radio;
    }
}

namespace Android.Provider
{
    public static class ContactsContract
    {
        public static class Contacts
        {
            public const string ContentType = "vnd.android.cursor.dir/contact";
        }
    }

    public static class CalendarContract
    {
        public static class Events
        {
            public static readonly Android.Net.Uri ContentUri = Android.Net.Uri.Parse("content://com.android.calendar/events");
        }
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
            public const string ReadMediaAudio = "android.permission.READ_MEDIA_AUDIO";
            public const string ReadMediaImages = "android.permission.READ_MEDIA_IMAGES";
            public const string ReadMediaVideo = "android.permission.READ_MEDIA_VIDEO";
            public const string WriteSettings = "android.permission.WRITE_SETTINGS";
        }
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    public class ResourceConstant
    {
        public class Drawable
        {
            public const int icon = 0x7F080000;
        }
    }
}
