///###--- 1.2.3 ---###
// Embedded as a resource so driverVersion finds the marker above.
using SOLNOTEC.License;
using Xunit;

namespace SOLNOTEC.Tests
{
    public partial class LicenseTests
    {
        [Fact]
        public void DriverVersionReadsTheEmbeddedMarker()
        {
            Assert.Equal("1.2.3", SOLNOTECLicenseFiles.driverVersion(Asm));
            Assert.Equal(string.Empty, SOLNOTECLicenseFiles.driverVersion(typeof(object).Assembly));
        }
    }
}
