using System.IO;
using ObriRel.DranoLia.Example;
using ObriRel.DranoLia.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObriRel.DranoLia.Tests
{
    public class StartTests
    {
        [Fact]
        public void Probe()
        {
            using var terminal = Terminal.Start(TextWriter.Null);
            Assert.Equal("DranoLiaLoyalty", Settings.Default.ServiceNameDranoLia);
        }
    }
}
