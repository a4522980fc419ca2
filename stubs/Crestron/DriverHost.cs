// Stand-in for the Crestron driver host's SDK types: the host creates a driver with these and hears back through
// DriverImplementationResources. Plain data, with only the members the driver uses.
namespace Crestron.DeviceDrivers.SDK
{
    using System;
    using Crestron.DeviceDrivers.EntityModel;

    /// <summary>
    /// What the host hands a driver it creates.
    /// </summary>
    public class DriverControllerCreationArgs
    {
    }

    /// <summary>
    /// The host's side of a driver: what the driver reports lands here.
    /// </summary>
    public class DriverImplementationResources
    {
        /// <summary>
        /// An error for the host to show: the configuration item it concerns (empty for none) and its text.
        /// </summary>
        public Action<string, string> onError;

        /// <summary>
        /// A paired device the driver hands to the host, with its category.
        /// </summary>
        public Action<object, DeviceUxCategory> onPaired;

        /// <summary>
        /// Something the host shows has changed: a paired device, or the driver itself when a pass has ended.
        /// </summary>
        public Action<object> onChanged;
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>
    /// How the host presents a paired device.
    /// </summary>
    public enum DeviceUxCategory
    {
        PowerController
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>
    /// A value the host hands a driver.
    /// </summary>
    public readonly struct DriverEntityValue
    {
        public DriverEntityValue(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }
}
