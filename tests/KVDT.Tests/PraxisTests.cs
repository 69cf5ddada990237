using Xunit;

namespace KVDT.Tests
{
    public class PraxisTests
    {
        [Fact]
        public void Copy_OverwritesTheLkFlagOfTheTarget()
        {
            Praxis target = new Praxis();
            new Praxis { hasLK = true }.Copy(target);

            Assert.True(target.hasLK);
        }
    }
}
