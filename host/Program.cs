/*
 * After startup, the host waits for the app to settle and prints the screen. It then runs each
 * input line as a command on the UI thread, settles again and prints the screen anew. The app
 * quitting by itself ends the process through the Quitting continuation.
 */
using MelreVan.Host;

// The console head: starts the app, shows its screen as text and reads the user's commands.
const string Usage = "commands: tap TEXT | type TEXT | press TEXT | release | set SLIDER VALUE | down VIEW X Y | move X Y | up X Y | back | quit";
var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelreVan");
var host = await AppHost.StartAsync(dataDir);
host.Ui.Error += e => Console.Error.WriteLine(e);
_ = host.Quitting.ContinueWith(_ => Environment.Exit(0));

await Settle();
Console.WriteLine(await host.Ui.Run(() => Task.FromResult(host.Screen())));
Console.WriteLine(Usage);
while (Console.ReadLine() is { } line)
{
    if (line.Trim() == "quit") break;
    // When Command returns false, the rejected line is printed together with the usage.
    if (!await host.Ui.Run(() => host.Command(line))) Console.WriteLine($"cannot: {line}\n{Usage}");
    await Settle();
    Console.WriteLine(await host.Ui.Run(() => Task.FromResult(host.Screen())));
}

Task Settle() => host.Settle(TimeSpan.FromSeconds(10));
