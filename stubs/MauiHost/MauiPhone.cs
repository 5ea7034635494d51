// Stand-in for the phone running 1.40: does the part of the MAUI platform that the app needs (a
// main-thread dispatcher, Preferences kept in the phone's data folder, FileSystem, Geolocation
// from the GPS setting, handlers, alerts answered), then starts the app through its own
// MauiProgram as the platform does.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using Phone;

namespace MauiHost
{
    public class MauiPhone : IKeyedServiceProvider
    {
        const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";
        IServiceProvider m_services;
        Screen m_screen;

        /// <summary>Starts the app on this thread and gives back its screen.</summary>
        public static Screen Start(TextWriter output)
        {
            UiLoop loop = new UiLoop { OnError = ex => output.WriteLine("ERROR " + ex.Message) };
            SynchronizationContext.SetSynchronizationContext(loop);
            DispatcherProvider.SetCurrent(new PhoneDispatcher(loop));
            SetDefault(typeof(Preferences), "SetDefault", new PhonePreferences());
            SetDefault(typeof(Geolocation), "SetDefault", new PhoneGeolocation());
            SetDefault(typeof(FileSystem), "SetCurrent", new PhoneFileSystem());

            MauiApp mauiApp = LocationClock.MauiProgram.CreateMauiApp();
            Screen screen = new Screen { Out = output, Loop = loop };
            MauiContext ctx = new MauiContext(new MauiPhone { m_services = mauiApp.Services, m_screen = screen });
            Application app = (Application)mauiApp.Services.GetRequiredService<IApplication>();
            Window window = (Window)((IApplication)app).CreateWindow(new ActivationState(ctx));
            // The platform's handlers: the window's first, or no alert arrives.
            Attach(window, ctx);
            TabbedPage tabs = (TabbedPage)window.Page;
            Attach(tabs, ctx);
            foreach (Page tab in tabs.Children)
            {
                Attach(tab, ctx);
                foreach (Page p in tab.Navigation.NavigationStack.ToList())
                    Attach(p, ctx);
            }
            app.DescendantAdded += (s, e) => Attach(e.Element, ctx);
            ((IWindow)window).Created();
            ((IWindow)window).Activated();
            screen.Tabs = () => (TabbedPage)window.Page;
            screen.Sleep = () => { ((IWindow)window).Deactivated(); ((IWindow)window).Stopped(); };
            loop.RunPending(TimeSpan.FromSeconds(10));
            return screen;
        }

        static void SetDefault(Type type, string szSetter, object impl)
        {
            type.GetMethod(szSetter, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { impl });
        }

        static void Attach(Element e, IMauiContext ctx)
        {
            if (e is not (Window or Page) || ((IElement)e).Handler != null)
                return;
            // These handlers create bare objects as platform elements, so nothing is drawn or
            // measured, unlike MAUI's platform handlers.
            IElementHandler h = e is Window ? new WindowStub() : e is NavigationPage ? new NavigationStub() : new PageStub();
            h.SetMauiContext(ctx);
            ((IElement)e).Handler = h;
        }

        public object GetService(Type serviceType) => m_services.GetService(serviceType);

        public object GetKeyedService(Type serviceType, object serviceKey)
        {
            // Alerts are answered at once with the cancel result instead of waiting for a tap.
            if (AlertKey.Equals(serviceKey))
                return new Func<Page, AlertArguments, Task<bool>>((page, args) =>
                {
                    m_screen.Alert(args.Title, args.Message, args.Cancel);
                    return Task.FromResult(false);
                });
            return ((IKeyedServiceProvider)m_services).GetKeyedService(serviceType, serviceKey);
        }

        public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException("no service " + serviceType);

        class WindowStub : WindowHandler
        {
            protected override object CreatePlatformElement() => new object();
        }

        class PageStub : ViewHandler<IView, object>
        {
            public PageStub() : base(new PropertyMapper<IView, PageStub>()) { }
            protected override object CreatePlatformView() => new object();
        }

        // Navigation finishes at once, as a phone's navigation does once its animation is over.
        class NavigationStub : ViewHandler<IStackNavigationView, object>
        {
            public NavigationStub() : base(new PropertyMapper<IStackNavigationView, NavigationStub>(),
                new CommandMapper<IStackNavigationView, NavigationStub> { ["RequestNavigation"] = (h, v, arg) => v.NavigationFinished(((NavigationRequest)arg).NavigationStack) }) { }
            protected override object CreatePlatformView() => new object();
        }
    }

    // The phone's main thread for MAUI.
    class PhoneDispatcher(UiLoop loop) : IDispatcherProvider, IDispatcher
    {
        public IDispatcher GetForCurrentThread() => loop.IsMainThread ? this : null;
        public bool IsDispatchRequired => !loop.IsMainThread;
        public bool Dispatch(Action action) { loop.Post(_ => action(), null); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action) { Task.Delay(delay).ContinueWith(_ => Dispatch(action)); return true; }
        public IDispatcherTimer CreateTimer() => new PhoneTimer(this);
    }

    class PhoneTimer(IDispatcher dispatcher) : IDispatcherTimer
    {
        Timer m_timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => m_timer != null;
        public event EventHandler Tick;
        public void Start() { Stop(); m_timer = new Timer(_ => dispatcher.Dispatch(() => { if (!IsRepeating) Stop(); Tick?.Invoke(this, EventArgs.Empty); }), null, Interval, Interval); }
        public void Stop() { m_timer?.Dispose(); m_timer = null; }
    }

    // The phone's preferences store: a file in the phone's data folder, saved on every change.
    class PhonePreferences : IPreferences
    {
        readonly string m_szFile = Path.Combine(PhoneSettings.DataFolder, "Preferences.json");
        readonly Dictionary<string, string> m_values = new Dictionary<string, string>();

        public PhonePreferences()
        {
            if (File.Exists(m_szFile))
                m_values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(m_szFile));
        }

        /// <summary>
        /// The sharedName argument is ignored throughout, so all keys share one store, whereas MAUI
        /// keeps a separate store for each shared name.
        /// </summary>
        public bool ContainsKey(string key, string sharedName) => m_values.ContainsKey(key);
        public void Remove(string key, string sharedName) { m_values.Remove(key); Save(); }
        public void Clear(string sharedName) { m_values.Clear(); Save(); }

        public void Set<T>(string key, T value, string sharedName)
        {
            if (value == null)
                m_values.Remove(key);
            else
                m_values[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
            Save();
        }

        public T Get<T>(string key, T defaultValue, string sharedName) =>
            m_values.TryGetValue(key, out string v) ? (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture) : defaultValue;

        void Save()
        {
            Directory.CreateDirectory(PhoneSettings.DataFolder);
            File.WriteAllText(m_szFile, JsonSerializer.Serialize(m_values));
        }
    }

    // The app's folders on the phone: its data folder holds 1.37's PropertyStore.forms too.
    class PhoneFileSystem : IFileSystem
    {
        /// <summary>
        /// The cache folder is the data folder itself, whereas MAUI gives the app a separate cache
        /// folder.
        /// </summary>
        public string CacheDirectory => PhoneSettings.DataFolder;
        public string AppDataDirectory => PhoneSettings.DataFolder;
        /// <summary>
        /// No packaged file exists here: the open call throws before returning a task, and the
        /// existence check always gives false.
        /// </summary>
        public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new FileNotFoundException(filename);
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(false);
    }

    // The phone's GPS: the position in the GPS setting; location off throws as on a phone.
    class PhoneGeolocation : IGeolocation
    {
        public Task<Location> GetLastKnownLocationAsync() => Fix();
        /// <summary>
        /// The request and the cancellation token are ignored, and the fix comes straight from the
        /// GPS setting.
        /// </summary>
        public Task<Location> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) => Fix();

        static Task<Location> Fix()
        {
            double[] pos = PhoneSettings.GetPosition();
            return pos == null ? Task.FromException<Location>(new FeatureNotEnabledException("Location services are not enabled on device."))
                : Task.FromResult(new Location(pos[0], pos[1], DateTimeOffset.UtcNow));
        }

        public bool IsEnabled => PhoneSettings.GetPosition() != null;
        public bool IsListeningForeground => false;
        public event EventHandler<GeolocationLocationChangedEventArgs> LocationChanged { add { } remove { } }
        public event EventHandler<GeolocationListeningFailedEventArgs> ListeningFailed { add { } remove { } }
        /// <summary>
        /// Foreground listening never starts and the two events are never raised, unlike MAUI,
        /// where listening reports position changes.
        /// </summary>
        public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request) => Task.FromResult(false);
        public void StopListeningForeground() { }
    }
}
