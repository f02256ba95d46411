/*
 * Checks that Program.StartPage picks the opening tab, with -1 giving tab 0, and resets it in
 * finally so later tests open on tab 0.
 */
using Xunit;

namespace WslManager.Tests
{
    public class StartTests
    {
        [Fact]
        public void CreateSwitchOpensOnTheNewDistributionPage()
        {
            TestEnv.Fresh();
            try
            {
                Program.StartPage = 2;
                Ui.Run(ui => Assert.Equal(2, ui.Tabs.SelectedIndex));
                Program.StartPage = -1;
                Ui.Run(ui => Assert.Equal(0, ui.Tabs.SelectedIndex));
            }
            finally { Program.StartPage = -1; }
        }
    }
}
