// The start: does the host's part, as BepInEx and the game would, and plays the stand-in game from
// the commands typed on standard input. Usage: CounterHost [CONFIG_FOLDER] < SESSION_FILE
using System;
using System.IO;

var session = CounterHost.HostSession.Load(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"), Console.Out);
session.Run(Console.In);
session.Quit();
