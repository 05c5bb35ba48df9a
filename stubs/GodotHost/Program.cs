// Plain stand-in for the engine's part: starts the client with the switches after `--` and, when it
// quits, prints the controls it showed.
using GodotHost;

var tree = Host.Run(args);
Console.Write(Host.VisibleControls(tree));
return tree.ExitCode;
