using Xunit;

// The tests share one X display, the WinForms message loop and the machine's interfaces.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BmcKit.Tests
{
    public class BuildTests
    {
        [Fact]
        public void AssemblyCarriesTheReleaseVersion()
        {
            Assert.Equal("1.6.0.0", typeof(Report).Assembly.GetName().Version.ToString());
        }
    }
}
