using Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AdapterTests
{
    [Fact]
    public void StartsAndReadsTheChip()
    {
        using (var wifi = new WifiAdapter())
        {
            Assert.Equal(6, wifi.MacAddress.Length);
        }
    }
}
