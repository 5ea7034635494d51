/*
 * Checks the rules the jobs rely on: how server replies are split into rows, how the FailData
 * queue loads and saves, how method names map to numbers on import and which branding defaults
 * apply, and how an empty PIN is matched. Each test builds a Phone37 first, so that App.mp and
 * Application.Current exist.
 */
using LocationClock;
using LocationClock.Views;
using Xamarin.Forms;
using Xunit;

namespace Forms.Tests
{
    /// <summary>The rules 1.37's jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void ReturnedRowsTakeTheirWidthFromTheFirstRow()
        {
            new Phone37();
            // Rows split on ";;;" and fields on ":::"; the first row "a:::b" sets the width at 2,
            // so row "c" gets "c" and a null.
            string[][] rows = App.mp.getReturnedRows("a:::b;;;c;;;");
            Assert.Equal(new[] { "a", "b" }, rows[0]);
            Assert.Equal(new[] { "c", null }, rows[1]);
            // An unknown customer's empty reply is one empty row.
            Assert.Equal(new[] { "" }, App.mp.getReturnedRows(";;;")[0]);
        }

        [Fact]
        public void FailQueueLoadsInOrderAndSavesBack()
        {
            new Phone37();
            // Entries end in "+++"; loading keeps their order in App.fds, and saving writes the
            // remaining entries back in the same form.
            Application.Current.Properties["FailData"] = "first+++second+++";
            App.mp.LoadFailData();
            Assert.Equal(new[] { "first", "second" }, App.fds.ConvertAll(fd => fd.function));
            App.fds.RemoveAt(0);
            App.mp.SaveFailData();
            Assert.Equal("second+++", Application.Current.Properties["FailData"]);
        }

        [Theory]
        [InlineData("Geolocation", 0)]
        [InlineData("QR Code", 1)]
        [InlineData("Both", 2)]
        [InlineData("Unknown", 2)]
        public void ImportMapsMethodNamesAndDefaultsBranding(string szMethod, int nMethod)
        {
            Phone37 phone = new Phone37();
            ((import)phone.Screen.Top()).ForceSettings("h:1", "3", "30", szMethod, "", "", "", "", "", "", "1", "", "", "", "", "");
            Assert.Equal(nMethod, App.mp.m_nMethod);
            Assert.Equal("sytaVan Ltd", App.mp.m_szName);
            Assert.Equal("#CCCCCC", Application.Current.Properties["Colour"]);
        }

        [Fact]
        public void EmptyPinMatchesNothingTyped()
        {
            Phone37 phone = new Phone37().Imported();
            // With an empty saved PIN, tapping Login without typing a PIN opens settings.
            App.mp.m_szPIN = "";
            Assert.Contains("[Home | *About] settings", phone.Do("tab About", "tap btnSetting", "tap btnLogin"));
        }
    }
}
