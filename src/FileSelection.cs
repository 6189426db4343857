using System.IO;
#if ANDROID
using Android;
using Android.Content;
using Android.Database;
using Android.Graphics;
using Android.Media;
using Android.Provider;
using Android.Webkit;
#endif

namespace TelroRel
{
    public class FileSelection
    {
        public Stream stream;
        public string filename;
    }
}
