using SteelHelper.Quantity;

namespace SteelHelper.Tests;

public class EngineTests
{
    [Fact]
    public void DefaultModelCalculates()
    {
        var model = SteelModel.CreateDefault();
        var result = QuantityEngine.Calculate(model);
        Assert.NotNull(result);
    }
}
