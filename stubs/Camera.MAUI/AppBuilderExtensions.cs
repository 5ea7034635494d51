// Stand-in for Camera.MAUI's start-up extension (package not served): no handler to register here.
namespace Camera.MAUI
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCameraView(this MauiAppBuilder builder)
        {
            return builder;
        }
    }
}
