using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using ObveTor.Station;
using Raynova.Baselib.Messaging.Core.Broadcast;
using ReactiveUI;

namespace ObveTor.Tests.Support;

/// <summary>
/// A temporary program root, with the settings and data files the station ships (Config/*.json) unless
/// told otherwise, started by the program's own <see cref="Program.StartAsync"/>. Disposing lets the
/// dispatcher drop the handlers, waits for those still running, disposes the container (cameras and SDK
/// with it), puts MVS_SIM_DIR back and deletes the root.
/// </summary>
public sealed class TestStation : IAsyncDisposable
{
    private readonly string? _simDir = Environment.GetEnvironmentVariable("MVS_SIM_DIR");

    public TestStation(bool shippedConfig = true)
    {
        Directory.CreateDirectory(Path.Combine(Root, "Config"));
        if (shippedConfig)
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Config")))
                File.Copy(file, Config(Path.GetFileName(file)));
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("obvetor-test-").FullName;

    public ServiceProvider? Provider { get; private set; }

    public string Config(string file) => Path.Combine(Root, "Config", file);

    /// <summary>
    /// Changes a settings file in place
    /// </summary>
    public void Edit(string file, Action<JObject> edit)
    {
        var json = JObject.Parse(File.ReadAllText(Config(file)));
        edit(json);
        File.WriteAllText(Config(file), json.ToString());
    }

    public T Get<T>() where T : notnull => Provider!.GetRequiredService<T>();

    public async Task<TestStation> StartAsync()
    {
        Provider = await Program.StartAsync(Root);
        return this;
    }

    /// <summary>
    /// Runs Program.Main on the root with the given input and the console output captured. Before each
    /// line is read, <paramref name="beforeLine"/> gets it; it runs after the program has set up its
    /// own listeners, so whatever it listens to then, the program has seen first.
    /// </summary>
    public async Task<(int ExitCode, string Output)> RunMainAsync(string input, Action<string>? beforeLine = null)
    {
        var (stdin, stdout) = (Console.In, Console.Out);
        var output = new StringWriter();
        Console.SetIn(new Typed(input, beforeLine ?? (_ => { })));
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            return (await Program.Main([Root]), output.ToString());
        }
        finally
        {
            Console.SetIn(stdin);
            Console.SetOut(stdout);
        }
    }

    /// <summary>
    /// The next message of type T on the bus
    /// </summary>
    public static Task<T> Next<T>() => MessageBus.Current.Listen<T>().FirstAsync().ToTask();

    public async ValueTask DisposeAsync()
    {
        // A test may go on on a thread of the program (e.g. the detection worker whose result it awaited);
        // leave it first, as disposing the container waits for those threads.
        await Task.Yield();
        MessageDispatcher.Current.Initialize(new ServiceCollection().BuildServiceProvider(), new ServiceCollection());
        await MessageDispatcher.Current.WhenHandledAsync().WaitAsync(Waits.Timeout);
        if (Provider != null)
            await Provider.DisposeAsync();
        Environment.SetEnvironmentVariable("MVS_SIM_DIR", _simDir);
        Directory.Delete(Root, true);
    }

    private sealed class Typed(string text, Action<string> beforeLine) : StringReader(text)
    {
        public override string? ReadLine()
        {
            var line = base.ReadLine();
            if (line != null)
                beforeLine(line);
            return line;
        }
    }
}
