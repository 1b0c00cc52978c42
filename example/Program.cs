/*
 * Sets up the manager with a word table for translation, a console log and a callback that echoes
 * in arguments back as out arguments. It then checks the connection, builds one command from the
 * program arguments, sends it, and prints each out argument with its type and the error code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Commands;
using Zenrorix.Tools.Command;

// Sends one command, named by the first argument and carrying the others, through the tunnel
Dictionary<string, string> words = new Dictionary<string, string> { ["Move"] = "Bewegen", ["Stop"] = "Anhalten", ["Home"] = "Grundstellung" };
CommandManager manager = new CommandManager();
// A key missing from the table leaves the word as passed in, so only Move, Stop and Home get
// translated.
manager.SetTranslateCb((string key, ref string word) => word = words.GetValueOrDefault(key, word));
manager.SetWriteToFileCb(word => Console.WriteLine("logged: " + word));
// Plays the controller: each in argument comes back as an out argument
manager.SetDllCb(com =>
{
    for (int i = 0; i < com.NumInArgs(); i++)
        com.AddOutArg(com.GetInArg(i));
    return true;
});

Console.WriteLine("VerifyConnection: " + manager.VerifyConnection());
IuiCommand command = new IuiCommand(args[0], 0);
foreach (string arg in args.Skip(1))
{
    // The order of the checks decides the type: "5" becomes int, "2.5" fails as int and becomes
    // double, "true" becomes bool, and anything else stays a string.
    if (int.TryParse(arg, CultureInfo.InvariantCulture, out int n))
        command.AddInArg(n);
    else if (double.TryParse(arg, CultureInfo.InvariantCulture, out double d))
        command.AddInArg(d);
    else if (bool.TryParse(arg, out bool b))
        command.AddInArg(b);
    else
        command.AddInArg(arg);
}
Console.WriteLine("Send: " + manager.Send(command));
for (int i = 0; i < command.NumOutArgs(); i++)
{
    object arg = command.GetOutArg(i);
    // Array out arguments print as their items joined by commas.
    string text = arg is Array values ? string.Join(", ", values.Cast<object>()) : Convert.ToString(arg, CultureInfo.InvariantCulture);
    Console.WriteLine($"out {i}: {arg.GetType().Name} {text}");
}
Console.WriteLine("error code: " + command.GetErrorCode());
