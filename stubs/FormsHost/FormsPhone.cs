// Stand-in for the phone running 1.37: does the part of the Android head and the Xamarin.Forms
// platform that the app needs (platform services, system resources, Application.Properties kept
// in PropertyStore.forms in the phone's data folder, alerts answered), then starts the app as the
// head's activity does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Phone;
using Xamarin.Forms.Internals;

namespace FormsHost
{
    public class FormsPhone : IPlatformServices, ISystemResourcesProvider, IDeserializer
    {
        static readonly object s_alerts = new object();
        UiLoop m_loop;

        static string StorePath => Path.Combine(PhoneSettings.DataFolder, "PropertyStore.forms");

        /// <summary>Starts the app on this thread and gives back its screen.</summary>
        public static Screen Start(TextWriter output)
        {
            FormsPhone phone = new FormsPhone { m_loop = new UiLoop() };
            SynchronizationContext.SetSynchronizationContext(phone.m_loop);
            Device.PlatformServices = phone;
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(phone);
            DependencyService.RegisterSingleton<IDeserializer>(phone);
            Screen screen = new Screen { Out = output, Loop = phone.m_loop };
            phone.m_loop.OnError = ex => output.WriteLine("ERROR " + ex.Message);
            MessagingCenter.Unsubscribe<Page, AlertArguments>(s_alerts, Page.AlertSignalName);
            MessagingCenter.Subscribe<Page, AlertArguments>(s_alerts, Page.AlertSignalName, (page, args) =>
            {
                screen.Alert(args.Title, args.Message, args.Cancel);
                // Every alert is answered at once with the cancel result, rather than waiting for
                // a tap as a phone does.
                args.SetResult(false);
            });

            LocationClock.App app = new LocationClock.App();
            // The renderer enables each page it shows; alerts are sent only from enabled pages.
            app.DescendantAdded += (s, e) => { if (e.Element is VisualElement v) v.IsPlatformEnabled = true; };
            TabbedPage tabs = (TabbedPage)app.MainPage;
            tabs.IsPlatformEnabled = true;
            foreach (Page tab in tabs.Children)
            {
                tab.IsPlatformEnabled = true;
                foreach (Page p in tab.Navigation.NavigationStack)
                    p.IsPlatformEnabled = true;
            }
            app.SendStart();
            screen.Tabs = () => tabs;
            screen.Sleep = app.SendSleep;
            phone.m_loop.RunPending(TimeSpan.FromSeconds(10));
            return screen;
        }

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            if (!File.Exists(StorePath))
                return Task.FromResult<IDictionary<string, object>>(new Dictionary<string, object>());
            using (FileStream fs = File.OpenRead(StorePath))
            using (XmlDictionaryReader reader = XmlDictionaryReader.CreateBinaryReader(fs, XmlDictionaryReaderQuotas.Max))
                return Task.FromResult<IDictionary<string, object>>((Dictionary<string, object>)new DataContractSerializer(typeof(Dictionary<string, object>)).ReadObject(reader));
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            Directory.CreateDirectory(PhoneSettings.DataFolder);
            using (FileStream fs = File.Create(StorePath))
            using (XmlDictionaryWriter writer = XmlDictionaryWriter.CreateBinaryWriter(fs))
                new DataContractSerializer(typeof(Dictionary<string, object>)).WriteObject(writer, new Dictionary<string, object>(properties));
            return Task.CompletedTask;
        }

        public IResourceDictionary GetSystemResources() => new ResourceDictionary();

        public bool IsInvokeRequired => !m_loop.IsMainThread;
        public void BeginInvokeOnMainThread(Action action) => m_loop.Post(_ => action(), null);
        public Ticker CreateTicker() => new PhoneTicker();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => GetMD5Hash(input);
        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));
        /// <summary>
        /// Every named font size is 14 here, whereas Xamarin.Forms on Android gives different sizes
        /// for different names.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;
        public Color GetNamedColor(string name) => Color.Default;
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        public void OpenUriAction(Uri uri) => Console.WriteLine("OPEN " + uri);
        public string RuntimePlatform => Device.Android;
        public void QuitApplication() { }
        /// <summary>
        /// Native sizes are always zero here, whereas the Android platform measures the real view.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(0, 0));

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => m_loop.Post(__ => { if (!callback()) timer.Dispose(); }, null), null, interval, interval);
        }

        /// <summary>
        /// Enabling and disabling do nothing, so this ticker never fires and animations do not
        /// advance, unlike the platform ticker.
        /// </summary>
        class PhoneTicker : Ticker
        {
            protected override void EnableTimer() { }
            protected override void DisableTimer() { }
        }
    }
}
