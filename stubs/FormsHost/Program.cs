// Stand-in for the phone running 1.37: starts the app and takes typed commands (see README).
using System;

FormsHost.FormsPhone.Start(Console.Out).RunConsole();
