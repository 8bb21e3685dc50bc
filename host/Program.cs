using MelreVan.Host;

// The console head: starts the app, shows its screen as text and reads tap/type/back/quit.
var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelreVan");
var host = await AppHost.StartAsync(dataDir);
host.Ui.Error += e => Console.Error.WriteLine(e);
_ = host.Quitting.ContinueWith(_ => Environment.Exit(0));

await Settle();
Console.WriteLine(await host.Ui.Run(() => Task.FromResult(host.Screen())));
Console.WriteLine("commands: tap TEXT | type TEXT | back | quit");
while (Console.ReadLine() is { } line)
{
    var (cmd, arg) = line.Trim().Split(' ', 2) switch { [var c, var a] => (c, a.Trim()), var c => (c[0], "") };
    if (cmd == "quit") break;
    var done = await host.Ui.Run(async () => cmd switch
    {
        "tap" => host.Tap(arg),
        "type" => host.Type(arg),
        "back" => await Back(),
        _ => false,
    });
    if (!done) Console.WriteLine(cmd is "tap" or "type" ? $"nothing to {cmd}: {arg}" : "commands: tap TEXT | type TEXT | back | quit");
    await Settle();
    Console.WriteLine(await host.Ui.Run(() => Task.FromResult(host.Screen())));
}

async Task<bool> Back() { await host.Back(); return true; }

Task Settle() => host.Settle(TimeSpan.FromSeconds(10));
