/*
 * Plain data holder with two public string fields that start empty, never null.
 */
namespace LocationClock
{
    public class FailData
    {
        public string function = "";
        public string error = "";
    }
}
