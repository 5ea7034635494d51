// Stand-in for the phone running 1.40: starts the app and takes typed commands (see README).
using System;

MauiHost.MauiPhone.Start(Console.Out).RunConsole();
