/*
 * Builds the Completed form for an exit code, shows it, reads its label and button by control
 * name, and clicks the button. Both 0 and 3010 count as success, while 1603 is reported with its
 * code.
 */
using System.Windows.Forms;
using InstallDORDALIO;
using Xunit;

namespace ActiveHealth.Tests.InstallDORDALIO
{
    /// <summary>The Completed dialog that Main shows last; needs a display (the test command runs under xvfb-run).</summary>
    [Collection("InstallDORDALIO")]
    public class StartTests
    {
        [Theory]
        [InlineData("0", "IXVEVO Support Assistant has been installed successfully.")]
        [InlineData("3010", "IXVEVO Support Assistant has been installed successfully.")]
        [InlineData("1603", "IXVEVO Support Assistant could not be installed. Error code: 1603")]
        public void CompletedShowsTheExitCodesTextAndClosesFromItsButton(string exitCode, string text)
        {
            var completed = new Completed(exitCode);
            completed.Show();
            Assert.Equal(text, completed.Controls["lblInstall"].Text);
            Assert.Equal("Close", completed.Controls["btnClose"].Text);

            ((Button)completed.Controls["btnClose"]).PerformClick();

            // Clicking Close closes the shown form, and closing a shown form disposes it.
            Assert.True(completed.IsDisposed);
        }
    }
}
