namespace SOLNOTEC.SDK.Definitions
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using Crestron.DeviceDrivers.SDK.EntityModel;

	/// <summary>
	/// Builds the configuration definition offered to the host and reads the values the host applied.
	/// </summary>
	public class CPLLCIO
	{
		public Action<string> onConsole;

		public Action<string, Exception> onException;

		private readonly Dictionary<string, CPLLCPropertyValue> propertyValues;

		private readonly Dictionary<string, ConfigurationItem> portParameters;

		/// <summary>
		/// Initializes a new instance of the <see cref="CPLLCIO"/> class.
		/// </summary>
		/// <param name="propertyValues">The values the host applied, by item key.</param>
		/// <param name="portParameters">The items this definition declares, by item key.</param>
		public CPLLCIO(Dictionary<string, CPLLCPropertyValue> propertyValues, Dictionary<string, ConfigurationItem> portParameters)
		{
			this.propertyValues = propertyValues;
			this.portParameters = portParameters;
		}

		/// <summary>
		/// The configuration definition handed to the host.
		/// </summary>
		public DataDrivenConfigurationArgs Args { get; } = new DataDrivenConfigurationArgs();

		public DataDrivenConfigurationController ConfigurationController { get; set; }

		/// <summary>
		/// Adds the connection step: address, port, username and password.
		/// </summary>
		public void establishIP(string defaultAddress, int defaultPort)
		{
			onConsole?.Invoke(@"CPLLCIO.establishIP(" + defaultAddress + @", " + defaultPort);

			addStep(@"connection");
			addString(@"address", @"IP Address", defaultAddress, @"connection", true);
			addString(@"port", @"Port", defaultPort.ToString(CultureInfo.InvariantCulture), @"connection", true);
			addString(@"username", @"Username", string.Empty, @"connection", false);
			addString(@"password", @"Password", string.Empty, @"connection", false);
		}

		public void addStep(string id)
		{
			onConsole?.Invoke(@"CPLLCIO.addStep(" + id);

			Args.Definition.Steps.Add(id);
		}

		/// <summary>
		/// Adds the "documentation" step holding the link <paramref name="url"/>.
		/// </summary>
		public void addLM(string url)
		{
			addStep(@"documentation");
			addString(@"documentation", @"Documentation", url, @"documentation", false);
		}

		public void addString(string key, string label, string defaultValue, string stepId, bool required)
		{
			onConsole?.Invoke(@"CPLLCIO.addString(" + key);

			ConfigurationItem item = new ConfigurationItem
			{
				Id = key,
				StepId = stepId,
				Label = label,
				DefaultValue = defaultValue,
				Required = required
			};

			portParameters[key] = item;
			Args.Definition.Items.Add(item);
		}

		/// <summary>
		/// Fills in the blank label of each item with its key.
		/// </summary>
		public static void fillIn(List<ConfigurationItem> items)
		{
			foreach (ConfigurationItem item in items)
			{
				if (string.IsNullOrWhiteSpace(item.Label))
				{
					item.Label = item.Id;
				}
			}
		}

		/// <summary>
		/// The applied value of <paramref name="key"/>, else the item's default.
		/// </summary>
		public string getString(string key)
		{
			lock (propertyValues)
			{
				if (propertyValues.TryGetValue(key, out CPLLCPropertyValue value))
				{
					return value.Value;
				}
			}

			return portParameters.TryGetValue(key, out ConfigurationItem item) ? item.DefaultValue ?? string.Empty : string.Empty;
		}

		/// <summary>
		/// The applied value of <paramref name="key"/> as a number, else the item's default, else 0.
		/// </summary>
		public long getLong(string key)
		{
			if (long.TryParse(getString(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ||
				(portParameters.TryGetValue(key, out ConfigurationItem item) &&
				long.TryParse(item.DefaultValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)))
			{
				return value;
			}

			return 0;
		}
	}
}
