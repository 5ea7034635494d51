// Stand-in for the phone running 1.37: starts the app and takes typed commands (see README).
using System;
using FormsHost;
using Phone;

Screen screen = FormsPhone.Start(Console.Out);
screen.Show();
string szLine;
do
{
    szLine = Console.ReadLine() ?? "quit";
    if (Console.IsInputRedirected)
        Console.WriteLine("> " + szLine);
}
while (screen.Run(szLine));
