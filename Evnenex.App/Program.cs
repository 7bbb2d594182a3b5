/*
 * Keeps one running instance per Windows user. The first process takes a named mutex, sets up the
 * log and a WPF application, and passes its own arguments to a Controller. Later processes send
 * their arguments over a per-user named pipe and exit. Listen serves that pipe one connection at a
 * time and calls the controller on the UI dispatcher. The --demo-shots mode skips all of this.
 */
using System.IO;
using System.IO.Pipes;
using Evnenex.Core;

namespace Evnenex.App;

public static class Program
{
    static readonly string Pipe = "evnenex-" + Environment.UserName;

    [STAThread]
    public static int Main(string[] args)
    {
        // With --demo-shots and a value, no mutex, log or pipe is set up; a bare Application is
        // created and Demo.Shots decides the exit code.
        if (args.Length >= 2 && args[0] == "--demo-shots")
        {
            new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
            return Demo.Shots(args[1]);
        }

        // first is true only in the process that created the mutex. The using keeps it held until
        // Main returns.
        using var only = new Mutex(true, @"Local\evnenex-app", out var first);
        if (!first)
        {
            return Forward(args);
        }

        var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "evnenex");
        Directory.CreateDirectory(local);
        Log.Path = Path.Combine(local, "evnenex.log");

        var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        app.DispatcherUnhandledException += (_, e) => { Log.Write("crashed: " + e.Exception.GetType().Name + ": " + e.Exception.Message); };
        AppDomain.CurrentDomain.UnhandledException += (_, e) => { Log.Write("crashed: " + (e.ExceptionObject as Exception)?.GetType().Name); };

        Controller? controller = null;
        app.Startup += (_, _) =>
        {
            controller = new Controller();
            if (args.Length > 0)
            {
                controller.Handle(args);
            }
            // The startup arguments are handled before listening starts. Forwarded calls reach the
            // same controller, which is assigned just above.
            _ = Listen(app.Dispatcher, c => controller.Handle(c));
        };
        return app.Run();
    }

    static int Forward(string[] args)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Pipe, PipeDirection.Out);
            // If no instance accepts within 3 seconds, Connect throws and Forward returns 1.
            pipe.Connect(3000);
            using var w = new StreamWriter(pipe);
            // The arguments are joined with the unit separator character, so an argument
            // containing that character is split when received.
            w.WriteLine(string.Join('\x1f', args));
        }
        catch (Exception)
        {
            return 1;
        }
        return 0;
    }

    static async Task Listen(System.Windows.Threading.Dispatcher ui, Action<string[]> handle)
    {
        while (true)
        {
            try
            {
                // One server instance serves one connection, and the loop creates a new one for
                // the next connection.
                using var server = new NamedPipeServerStream(Pipe, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync();
                using var reader = new StreamReader(server);
                var line = await reader.ReadLineAsync() ?? "";
                // An empty line means no arguments.
                var args = line.Length == 0 ? Array.Empty<string>() : line.Split('\x1f');
                await ui.InvokeAsync(() => handle(args));
            }
            catch (Exception e)
            {
                Log.Write("pipe: " + e.GetType().Name);
                // The one-second pause stops repeated pipe errors from becoming a tight loop.
                await Task.Delay(1000);
            }
        }
    }
}
