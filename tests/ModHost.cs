using System.Diagnostics;

namespace TeldeTec.Tests;

/// <summary>
/// Runs the mod the way a player does: the example host with a command script, beside the
/// catalogue stand-in when a test needs it. Each run gets its own data folder unless one is given,
/// so a second run on the same folder is a restart.
/// </summary>
public static class ModHost
{
    public static readonly string Root = FindRoot();
    private static readonly Lazy<(string Url, string Pem)> Catalogue = new(StartCatalogue);

    public static string NewData() => Directory.CreateTempSubdirectory("quavador-test-").FullName;

    /// <param name="onLine">Sees each output line as the host prints it, while it runs.</param>
    public static string Play(string script, string? data = null, bool catalogue = false, int timeoutSeconds = 120, IDictionary<string, string>? environment = null, Action<string>? onLine = null)
    {
        data ??= NewData();
        var file = Path.Combine(data, "script.txt");
        // The appended quit ends the session even when the script does not.
        File.WriteAllText(file, script + "\nquit\n");
        // The configuration folder name is taken from the test build's own output path, so the
        // host is run from the matching build.
        var start = Dotnet(Path.Combine(Root, "stubs", "Host", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0", "Host.dll"), "--data", data, "--script", file, "--exit");
        if (catalogue)
        {
            start.Environment["QUAVADOR_SERVICE_URL"] = Catalogue.Value.Url;
            start.Environment["SSL_CERT_FILE"] = Catalogue.Value.Pem;
        }
        else start.Environment["QUAVADOR_SERVICE_URL"] = "https://127.0.0.1:9/v1";
        // Applied last, so a caller's entry replaces either service URL above.
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) start.Environment[name] = value;
        using var host = Process.Start(start)!;
        // Both pipes are drained concurrently so a full buffer cannot stall the host before it
        // exits.
        var error = host.StandardError.ReadToEndAsync();
        var output = Task.Run(() =>
        {
            var all = new System.Text.StringBuilder();
            for (string? line; (line = host.StandardOutput.ReadLine()) != null;) { all.AppendLine(line); onLine?.Invoke(line); }
            return all.ToString();
        });
        if (!host.WaitForExit(timeoutSeconds * 1000)) host.Kill(true);
        // Standard error comes after all of standard output, not interleaved.
        return output.Result + error.Result;
    }

    private static (string, string) StartCatalogue()
    {
        var pem = Path.Combine(NewData(), "catalogue.pem");
        var dll = Path.Combine(Root, "stubs", "Catalogue", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0", "Catalogue.dll");
        var catalogue = Process.Start(Dotnet(dll, "--port", "0", "--cert-pem", pem))!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => catalogue.Kill(true);
        for (string? line; (line = catalogue.StandardOutput.ReadLine()) != null;)
            if (line.StartsWith("catalogue listening on "))
                return (line.Split(' ')[3], pem);
        throw new InvalidOperationException("The catalogue stand-in did not start: " + catalogue.StandardError.ReadToEnd());
    }

    private static ProcessStartInfo Dotnet(params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return start;
    }

    private static string FindRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "TeldeTec.sln"))) folder = folder.Parent!;
        return folder.FullName;
    }
}
