using System.IO;
using Xunit;

namespace TalleTor.Tests
{
    public class SelfTestTests
    {
        [Fact]
        public void SelfTestThroughMainWritesPass()
        {
            string output = Path.Combine(Path.GetTempPath(), "talletor-selftest-" + System.Guid.NewGuid().ToString("N") + ".txt");
            object status = typeof(Bundle).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--self-test", output } });
            string text = File.ReadAllText(output);
            Assert.True(text.StartsWith("PASS"), text);
            Assert.Equal(0, status);
        }
    }
}
