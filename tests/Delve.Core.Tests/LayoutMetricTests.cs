/*
 * Checks that Treemap weighs tiles by AllocatedBytes when allocated is true and by Bytes
 * otherwise. In the 100 by 100 box, the file gets 10/100 of 10000 = 1000 with allocated on, and
 * 900/1000 of 10000 = 9000 with it off.
 */
using Delve.Core;

namespace Delve.Core.Tests;

public sealed class LayoutMetricTests
{
    [Fact]
    public void TreemapWeighsLogicalBytesWhenAllocatedIsOff()
    {
        var root = new Entry("root", "root") { Bytes = 1000, AllocatedBytes = 100 };
        var logical = new Entry("logical.pdf", null, false, root) { Bytes = 900, AllocatedBytes = 10 };
        root.Children.AddRange([logical, new Entry("allocated.zip", null, false, root) { Bytes = 100, AllocatedBytes = 90 }]);

        double Area(bool allocated) => Layout.Treemap(root, new Box(0, 0, 100, 100), allocated: allocated).Single(tile => tile.Entry == logical).Bounds.Area;

        Assert.Equal((1000, 9000), (Math.Round(Area(true)), Math.Round(Area(false))));
    }
}
