/*
 * Checks two SDK pieces in isolation. PlatformPair.CreatePairedObject finds a type by its simple
 * name among the loaded assemblies and constructs it with owner, device and testing flag; for an
 * unknown name it returns null. The list interlock keeps a single current mode.
 */
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Unifi.PoE.Platform;
using Xunit;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// A paired type living in the test assembly, found by the scan of the loaded assemblies.
    /// </summary>
    public class TestPaired
    {
        /// <summary>
        /// The parameter order matches the arguments that CreatePairedObject passes.
        /// </summary>
        public TestPaired(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool testing)
        {
            Owner = owner;
            Device = device;
            Testing = testing;
        }

        public CPLLCSDKPlatform Owner { get; }
        public SOLNOTECBaseDevice Device { get; }
        public bool Testing { get; }
    }
}

public class SdkTests
{
    /// <summary>
    /// A minimal owner, only needed to satisfy the interlock's constructor.
    /// </summary>
    private sealed class Owner : ICPLLCOwner
    {
        public string Name => "owner";
    }

    [Fact]
    public void PlatformPair_CreatesThePairedTypeByName()
    {
        using Platform platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
        SOLNOTECBaseDevice device = new SOLNOTECBaseDevice { ID = "1" };

        TestPaired paired = Assert.IsType<TestPaired>(PlatformPair.CreatePairedObject("TestPaired", platform, device, true));

        Assert.Same(platform, paired.Owner);
        Assert.Same(device, paired.Device);
        Assert.True(paired.Testing);
        Assert.Null(PlatformPair.CreatePairedObject("NoSuchPaired", platform, device));
    }

    [Fact]
    public void ListInterlock_KeepsOneCurrentItem()
    {
        // A prefix with a count of 3 gives "Mode 1" to "Mode 3", and the first one is current from
        // the start.
        CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice(), "Mode", 3);

        Assert.Equal("Mode 1", list.Current);

        list.setMode("Mode 3");
        Assert.Equal("Mode 3", list.Current);

        // A name outside the list is ignored, so the current mode stays "Mode 3".
        list.setMode("Mode 9");
        Assert.Equal("Mode 3", list.Current);
    }
}
