// Stand-in for the one Android runtime member that the Android head's generated resource class
// calls; there are no resource ids to update off the phone.
namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}
