using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PASketchRhino.Tests;

/// <summary>
/// Runs the plug-in in the stand-in host, as its start command does, with the application-data folder
/// pointed at a fresh temporary folder and standard output captured.
/// </summary>
public abstract class HostTest : IDisposable
{
    protected const string Bridge = "http://127.0.0.1:1998";
    readonly string home = Directory.CreateTempSubdirectory().FullName;
    readonly StringWriter output = new();
    readonly TextWriter console = Console.Out;

    protected HostTest()
    {
        // Data assumes the plug-in keeps its files under this folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        // The writer is synchronized because the UI thread and the test thread both write to the
        // console.
        Console.SetOut(TextWriter.Synchronized(output));
    }

    protected string Data => Path.Combine(home, "JaldeZa", "PASketch");
    protected string Output => output.ToString();
    /// <summary>
    /// The token exists only after a successful Start has written the config file.
    /// </summary>
    protected string MasterToken => Json(File.ReadAllText(Path.Combine(Data, "RhinoConnection.json"))).GetProperty("token").GetString()!;

    protected static bool Start() => Host.Start(Path.Combine(AppContext.BaseDirectory, "PASketchRhino.dll"));

    protected static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    protected static async Task<(int Status, JsonElement Body)> Send(HttpClient client, HttpMethod method, string url, string? token, object? body = null)
    {
        using var request = new HttpRequestMessage(method, url);
        if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await client.SendAsync(request);
        // The body is always parsed as JSON, so a response that is empty or not JSON makes this
        // throw.
        return ((int)response.StatusCode, Json(await response.Content.ReadAsStringAsync()));
    }

    public void Dispose()
    {
        // The host is stopped before the console is restored and the folder deleted, so nothing
        // still writes there during cleanup.
        Host.Stop();
        Console.SetOut(console);
        Directory.Delete(home, true);
        GC.SuppressFinalize(this);
    }
}
