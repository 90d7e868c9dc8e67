/*
 * Opens the about form and checks that the version its container shows is the form's own,
 * non-empty ProductVersion.
 */
namespace Tests
{
    using System.Linq;
    using GalteZa;
    using Xunit;

    /// <summary>The about dialog (needs a display: run under Xvfb).</summary>
    public class AboutTests
    {
        [Fact]
        public void AboutShowsTheAssemblyVersion()
        {
            using (var about = new frmAbout())
            {
                // Single fails the test unless exactly one DLAboutContainer is a direct child of
                // the form.
                var container = about.Controls.OfType<DLAboutContainer>().Single();
                Assert.False(string.IsNullOrEmpty(about.ProductVersion));
                Assert.Equal(about.ProductVersion, container.ProductDisplayVersion);
            }
        }
    }
}
