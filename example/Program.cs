using System;
using ObriRel.DranoLia.Example;

// Starts the plug-in on the in-memory front, then carries out one input line at a time until the input
// ends or the plug-in asks the front to shut it down.
using var terminal = Terminal.Start(Console.Out);
string line;
while (terminal.Running && (line = Console.ReadLine()) != null)
{
    terminal.Execute(line);
}
