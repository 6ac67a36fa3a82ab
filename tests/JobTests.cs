using Xunit;

namespace EspoDriverManager.Tests {
    // Each job through MainForm as the program joins it.
    public class JobTests {
        [Fact]
        public void StartShowsTheWelcomeScreenAndFindsBothDrivers() {
            using (MainForm form = Machine.ShowForm()) {
                Assert.True(form.WelcomeOnTop());
                Assert.Contains("ESPO 1 driver found.", Machine.Log());
                Assert.Contains("ESPO 2 driver found.", Machine.Log());
            }
        }
    }
}
