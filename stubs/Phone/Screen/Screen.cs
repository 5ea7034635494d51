// Stand-in for the phone's screen and touch input, shared by both phone stand-ins (compiled over
// Xamarin.Forms in FormsHost and over MAUI in MauiHost): prints the page on top of the current
// tab with its named controls, and carries out the typed commands.
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Phone
{
    public class Screen
    {
        public TextWriter Out;
        public UiLoop Loop;
        public Func<TabbedPage> Tabs;
        public Action Sleep;

        public Page Top()
        {
            return Tabs().CurrentPage.Navigation.NavigationStack.Last();
        }

        public void Alert(string szTitle, string szMessage, string szCancel)
        {
            // This only prints the alert; nothing here waits for the user to dismiss it, whereas a
            // phone keeps its alert on screen until its button is tapped.
            Out.WriteLine("ALERT " + szTitle + ": " + szMessage + " [" + szCancel + "]");
        }

        /// <summary>Carries out one typed line, lets the app's pending work run and prints the
        /// screen. False once the app has been quit.</summary>
        public bool Run(string szLine)
        {
            string[] parts = szLine.Trim().Split(' ', 3);
            string szName = parts.Length > 1 ? parts[1] : "";
            string szRest = parts.Length > 2 ? parts[2] : "";
            switch (parts[0])
            {
                case "tab": Tabs().CurrentPage = Tabs().Children.First(p => p.Title == szName); break;
                case "type": Find<Entry>(szName, e => e.Text = szRest); break;
                case "enter": Find<Entry>(szName, e => ((IEntryController)e).SendCompleted()); break;
                case "tap": Find<Button>(szName, b => ((IButtonController)b).SendClicked()); break;
                case "pick": Find<Picker>(szName, p => p.SelectedIndex = p.Items.IndexOf((szName + " " + szRest).Substring(szName.Length + 1))); break;
                case "camera": PhoneSettings.CameraPicture = szName == "none" ? "" : szName; break;
                case "gps": PhoneSettings.Gps = (szName + " " + szRest).Trim(); break;
                case "wait": Loop.RunPending(TimeSpan.FromSeconds(double.Parse(szName)), true); break;
                case "show": case "": break;
                case "quit":
                    Sleep();
                    Loop.RunPending(TimeSpan.FromSeconds(10));
                    return false;
                default: Out.WriteLine("unknown command: " + parts[0]); break;
            }
            Loop.RunPending(TimeSpan.FromSeconds(30));
            Show();
            return true;
        }

        /// <summary>Prints the screen, then takes typed lines from the console until quit.</summary>
        public void RunConsole()
        {
            Show();
            string szLine;
            do
            {
                szLine = Console.ReadLine() ?? "quit";
                if (Console.IsInputRedirected)
                    Out.WriteLine("> " + szLine);
            }
            while (Run(szLine));
        }

        void Find<T>(string szName, Action<T> act) where T : class
        {
            T control = Top().GetType().GetField(szName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(Top()) as T;
            if (control == null)
                Out.WriteLine("no " + typeof(T).Name + " " + szName + " on this page");
            else
                act(control);
        }

        public void Show()
        {
            TabbedPage tabs = Tabs();
            Page page = Top();
            Out.WriteLine("[" + string.Join(" | ", tabs.Children.Select(p => p == tabs.CurrentPage ? "*" + p.Title : p.Title)) + "] " + page.GetType().Name);
            foreach (FieldInfo f in page.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                object o = f.GetValue(page);
                string szText = o is Label l ? l.Text ?? "" : o is Span s ? s.Text : o is Entry e ? (e.IsPassword ? new string('*', (e.Text ?? "").Length) : e.Text ?? "")
                    : o is Button b ? b.Text : o is Picker p ? p.SelectedItem + " [" + string.Join("|", p.Items) + "]" : o is Image i ? (i.IsVisible ? "shown" : "hidden") : null;
                if (szText == null)
                    continue;
                if (o is VisualElement v)
                    szText += (v.IsEnabled ? "" : " (disabled)") + (v.IsVisible || v is Image ? "" : " (hidden)");
                Out.WriteLine("  " + o.GetType().Name + " " + f.Name + ": " + szText.Replace("\r\n", " / "));
            }
        }
    }
}
