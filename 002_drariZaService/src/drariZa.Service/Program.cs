using System.ServiceProcess;

namespace drariZa.Service;

public static class Program
{
    public static void Main(string[] args)
    {
        if (!args.Any(arg => arg.Equals("--console", StringComparison.OrdinalIgnoreCase)))
        {
            ServiceBase.Run(new DrariZaWindowsService());
            return;
        }

        var service = new DrariZaWindowsService();
        service.StartConsole();
        Console.WriteLine("drariZa service is running in console mode. Press Enter or Ctrl+C to stop.");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Set();
        };
        _ = Task.Run(() =>
        {
            Console.ReadLine();
            stop.Set();
        });
        stop.Wait();
        service.StopConsole();
    }
}
