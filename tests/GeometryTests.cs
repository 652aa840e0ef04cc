using MyGeometry;
using Xunit;

namespace IsolineEditing.Tests
{
    public class GeometryTests
    {
        [Fact]
        public void Probe()
        {
            Assert.Equal(1.0, new Vector3d(1, 0, 0).Length());
        }
    }
}
