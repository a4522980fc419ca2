// Stand-in for the Crestron driver host's data driven configuration types: the definition a driver offers the
// host, and the controller through which the host applies a step's values to the driver.
namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    using System;
    using System.Collections.Generic;
    using Crestron.DeviceDrivers.EntityModel.Data;

    /// <summary>
    /// One configuration item offered to the host.
    /// </summary>
    public class ConfigurationItem
    {
        public string Id { get; set; }

        public string StepId { get; set; }

        public string Label { get; set; }

        public string DefaultValue { get; set; }

        public bool Required { get; set; }
    }

    /// <summary>
    /// The steps and items a driver offers the host.
    /// </summary>
    public class ConfigurationDefinition
    {
        public List<string> Steps { get; } = new List<string>();

        public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
    }

    /// <summary>
    /// The configuration definition handed to the host.
    /// </summary>
    public class DataDrivenConfigurationArgs
    {
        public ConfigurationDefinition Definition { get; } = new ConfigurationDefinition();
    }

    /// <summary>
    /// The errors a driver hands back per configuration item.
    /// </summary>
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
    }

    /// <summary>
    /// The host applies a step's values to a driver through this.
    /// </summary>
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            ValidateMinimum,
            ValidateStartup
        }

        protected DataDrivenConfigurationController(DataDrivenConfigurationArgs args)
        {
            Args = args;
        }

        /// <summary>
        /// The definition the host shows.
        /// </summary>
        public DataDrivenConfigurationArgs Args { get; }

        /// <summary>
        /// Applies the values of a step; null when the driver has no errors to report.
        /// </summary>
        public abstract ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }

    /// <summary>
    /// A controller that hands each apply to a driver's method.
    /// </summary>
    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> handler;

        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationArgs args, Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> handler)
            : base(args)
        {
            this.handler = handler;
        }

        public override ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return handler(action, stepId, values);
        }
    }
}
