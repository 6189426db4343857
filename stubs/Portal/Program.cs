// Stands in for the member-association portal's web service (see SERVER-API.md): starts the
// service on 127.0.0.1 with a data folder; the answers are computed in Service.cs.
using System.Runtime.CompilerServices;

namespace Portal;

public static class Program
{
    // dotnet run --project stubs/Portal -- --urls http://127.0.0.1:5080 [--data DIR]
    public static void Main(string[] args)
    {
        string url = "http://127.0.0.1:5080", data = DefaultData();
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--urls") url = args[i + 1];
            if (args[i] == "--data") data = args[i + 1];
        }
        var app = Start(url, data);
        Console.WriteLine("Portal-Stand-in: " + string.Join(", ", app.Urls.Select(u => u + "/member-association/")) + " Daten: " + Path.GetFullPath(data));
        app.WaitForShutdown();
    }

    // Starts the service (port 0 = a free port, see app.Urls) and returns the running app.
    public static WebApplication Start(string url, string dataDir)
    {
        if (new Uri(url).Host != "127.0.0.1") throw new ArgumentException("Das Portal bindet nur an 127.0.0.1: " + url);
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.Run(new Service(Path.GetFullPath(dataDir)).Handle);
        app.Start();
        return app;
    }

    // The sample data next to this project (stubs/Portal/data).
    public static string DefaultData([CallerFilePath] string source = "")
    {
        string dir = Path.Combine(Path.GetDirectoryName(source) ?? "", "data");
        return Directory.Exists(dir) ? dir : Path.Combine(AppContext.BaseDirectory, "data");
    }
}
