// Starts the plug-in as its host would: the argument is the config folder; then one event a line
// from standard input (see README.md).
using System;
using Example;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <config folder>");
    return 2;
}

Host host = Host.Start(args[0]);
string line;
while ((line = Console.ReadLine()) != null)
{
    string output = host.Do(line);
    if (output == null) break;
    if (output.Length > 0) Console.WriteLine(output);
}
return 0;
