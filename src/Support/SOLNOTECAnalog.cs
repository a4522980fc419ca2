namespace SOLNOTEC.Support
{
	using System;
	using System.Timers;

	/// <summary>
	/// Sets a method to be invoked whenever a new value is read.
	/// </summary>
	/// <param name="val">The new analog value read from the source.</param>
	public delegate void SOLNOTECAnalogChanged(ushort val);

	/// <summary>
	/// Implements an incremental analog output stream with settings.
	/// </summary>
	public class SOLNOTECAnalog : IDisposable
	{
		/// <summary>
		/// Crestron facing analog value representing 0 percent.
		/// </summary>
		public const ushort Crestron0Percent = 0;

		/// <summary>
		/// Crestron facing analog value representing 1 percent.
		/// </summary>
		public const ushort Crestron1Percent = 658;

		/// <summary>
		/// Crestron facing analog value representing 99 percent.
		/// </summary>
		public const ushort Crestron99Percent = 99 * Crestron1Percent;

		/// <summary>
		/// Crestron facing analog value representing 100 percent.
		/// </summary>
		public const ushort Crestron100Percent = 65535;

		/// <summary>
		/// The method to invoke when the internal analog value changes.
		/// </summary>
		private SOLNOTECAnalogChanged onAnalogChanged;

		/// <summary>
		/// The method to invoke when our Thread methods encounter an exception.
		/// </summary>
		public Action<string, Exception> onException;

		/// <summary>
		/// The minimum value permitted. The default range is 0 to 100 percent as an ordinal value.
		/// </summary>
		private ushort _minimum;

		/// <summary>
		/// The maximum value permitted. The default range is 0 to 100 percent as an ordinal value.
		/// </summary>
		private ushort _maximum;

		/// <summary>
		/// The timer, on a per execution basis, in milliseconds between each ramp change.
		/// </summary>
		private ushort _incrementTimer;

		/// <summary>
		/// The amount of time in milliseconds after the request before Raise and Lower begin incrementing the internal value.
		/// </summary>
		private ushort _startTimer;

		/// <summary>
		/// Locks access to the internal analog value.
		/// </summary>
		private readonly object lockObject = new object();

		/// <summary>
		/// Internal timer implementation for our Raise and Lower methods.
		/// </summary>
		private Timer internalTimer;

		/// <summary>
		/// Internal value to compare on each Timer elapsed for the raise/lower or ramp processes.
		/// </summary>
		private int cancel;

		/// <summary>
		/// The number of value changes already handed to onAnalogChanged, to help guarantee we don't miss a value read in a Thread intensive environment.
		/// </summary>
		private int dispatchedCount;

		/// <summary>
		/// The number of changes to our uShortValue field to help guarantee we don't miss a value read in a Thread intensive environment.
		/// </summary>
		private int changeCount;

		/// <summary>
		/// Our field to guard the onAnalogChanged event from being invoked at the same time per SOLNOTECAnalog object and avoids multiple calls.
		/// </summary>
		private int dispatching;

		/// <summary>
		/// The current analog value.
		/// </summary>
		private ushort analogValue;

		/// <summary>
		/// Initializes a new instance of the SOLNOTECAnalog class.
		/// </summary>
		public SOLNOTECAnalog()
		{
			Min = 0;
			Max = 100;
			incrementTimer = 100;
			startTimer = 250;
		}

		/// <summary>
		/// Sets a method to invoke when the internal analog value changes.
		/// </summary>
		public event SOLNOTECAnalogChanged onAnalog
		{
			add
			{
				SOLNOTECAnalogChanged initial, current = onAnalogChanged;

				do
				{
					initial = current;

					SOLNOTECAnalogChanged watch = (SOLNOTECAnalogChanged)Delegate.Combine(initial, value);

					current = System.Threading.Interlocked.CompareExchange(ref onAnalogChanged, watch, initial);
				}
				while (current != initial);
			}
			remove
			{
				SOLNOTECAnalogChanged initial, current = onAnalogChanged;

				do
				{
					initial = current;

					SOLNOTECAnalogChanged watch = (SOLNOTECAnalogChanged)Delegate.Remove(initial, value);

					current = System.Threading.Interlocked.CompareExchange(ref onAnalogChanged, watch, initial);
				}
				while (current != initial);
			}
		}

		/// <summary>
		/// The minimum permitted value to return. The default range is 0 to 100 percent as an ordinal.
		/// </summary>
		public ushort Min
		{
			get
			{
				return _minimum;
			}

			set
			{
				_minimum = value;
			}
		}

		/// <summary>
		/// The maximum permitted value to return. The default range is 0 to 100 percent as an ordinal.
		/// </summary>
		public ushort Max
		{
			get
			{
				return _maximum;
			}

			set
			{
				_maximum = value;
			}
		}

		/// <summary>
		/// The timer, on a per execution basis, in milliseconds between each RampTo change.
		/// </summary>
		public ushort incrementTimer
		{
			get
			{
				return _incrementTimer;
			}

			set
			{
				_incrementTimer = value;
			}
		}

		/// <summary>
		/// The amount of time in milliseconds after the request before the Raise and Lower will begin incrementing the internal value.
		/// </summary>
		public ushort startTimer
		{
			get
			{
				return _startTimer;
			}

			set
			{
				_startTimer = value;
			}
		}

		/// <summary>
		/// Returns and assigns our internal ushort value.
		/// </summary>
		public ushort uShortValue
		{
			get
			{
				lock (this.lockObject)
				{
					return analogValue;
				}
			}

			set
			{
				lock (this.lockObject)
				{
					analogValue = value;
				}
			}
		}

		/// <summary>
		/// Returns this instance information as a string, usually the namespace and class name, and the current value.
		/// </summary>
		/// <returns>This instance information as a string, usually the namespace and class name, and the current value</returns>
		public override string ToString()
		{
			return base.ToString() + @" uShortValue = " + uShortValue;
		}

		/// <summary>
		/// Increase the analog value at the preset increment rate if we call this method repeatedly.
		/// </summary>
		/// <param name="press">A True value to continue incrementing.</param>
		public void Raise(bool press)
		{
			if (press)
			{
				modify(true);
			}
			else
			{
				Stop();
			}
		}

		/// <summary>
		/// Decrease the analog value at the preset increment rate if we call this method repeatedly.
		/// </summary>
		/// <param name="press">A True value to continue decrementing.</param>
		public void Lower(bool press)
		{
			if (press)
			{
				modify(false);
			}
			else
			{
				Stop();
			}
		}

		/// <summary>
		/// Set the internal analog value stored and invoke the onAnalog method.
		/// </summary>
		/// <param name="analog">The analog value to assign.</param>
		public void updateAnalog(ushort analog)
		{
			lock (this.lockObject)
			{
				valueUpdate(
					analog);
			}

			checkForChanges();
		}

		/// <summary>
		/// Stop all incremental methods like Raise, Lower, and RampTo.
		/// </summary>
		public void Stop()
		{
			lock (this.lockObject)
			{
				cancelExisting();
			}
		}

		/// <summary>
		/// Dispose our analog value timer and increment value.
		/// </summary>
		public void Dispose()
		{
			Stop();
		}

		/// <summary>
		/// Slowly changes the current uShortValue to the given target value over 2 seconds.
		/// </summary>
		/// <param name="target">The value to begin incrementing from our current value.</param>
		public void Ramp(ushort target)
		{
			bool changed = false;

			lock (this.lockObject)
			{
				cancelExisting();

				ushort current = analogValue;

				if (target != current)
				{
					// Step interval spreads the whole change over about 2 seconds, e.g. 0 to 20
					// gives 100 ms per step.
					double milliseconds = 2000.0 / Math.Abs(target - current);

					int increment = 1;

					// Example: 0 to 100 gives 20 ms, so increment becomes round(7.5)+1 = 9 every
					// 150 ms.
					if (milliseconds < 150)
					{
						// A timer interval below 150 milliseconds is potentially unstable,
						// so use a larger step per tick instead.

						increment = (int)Math.Round(150 / milliseconds) + 1;

						milliseconds = 150;
					}

					bool up = target > current;

					// Captures the cancel generation; any later cancelExisting changes cancel so
					// this timer stops itself.
					int firstCancel = cancel;

					internalTimer = new Timer(milliseconds)
					{
						AutoReset = true
					};

					internalTimer.Elapsed += (sender, e) =>
					{
						lock (this.lockObject)
						{
							if (firstCancel != this.cancel)
							{
								// cancelExisting let go of this timer already; the field may hold a newer one.
								((Timer)sender).Stop();

								((Timer)sender).Dispose();
							}
							else
							{
								ushort value = this.analogValue;

								if (up)
								{
									// Compared in int, so stepping up cannot pass target or wrap past
									// 65535; the last step lands exactly on target.
									value = value < target - increment
										? (ushort)(value + increment)
										: target;
								}
								else
								{
									value = value > target + increment
										? (ushort)(value - increment)
										: target;
								}

								valueUpdate(value);

								if (value == target)
								{
									internalTimer?.Stop();
								}
							}
						}

						checkForChanges();
					};

					internalTimer.Start();
				}
				else
				{
					// Equal target still counts as an update so listeners receive the current
					// value.
					valueUpdate(target);

					changed = true;
				}
			}

			if (changed)
			{
				checkForChanges();
			}
		}

		/// <summary>
		/// Convert a percentage to a an analog value.
		/// </summary>
		/// <param name="percentage">
		/// Converts a percentage, from 0 to 100, into a analog value expected by Crestron for analog values, from 0 to 65535.
		/// </param>
		/// <returns>An analog value expected by most Crestron analog.</returns>
		public static ushort ToCrestron(int percentage)
		{
			if (percentage <= 0)
			{
				return Crestron0Percent;
			}

			if (percentage >= 100)
			{
				// Percentages are clamped; 99 maps to 65142, and only 100 or more reaches 65535.
				return Crestron100Percent;
			}

			return (ushort)(percentage * Crestron1Percent);
		}

		/// <summary>
		/// Convert a analog value to a percentage.
		/// </summary>
		/// <param name="analog">
		/// Converts a 0 to 65535 analog into a percentage, 0 to 100.
		/// </param>
		/// <returns>An analog percentage as a ushort.</returns>
		public static ushort FromCrestron(ushort analog)
		{
			if (analog == Crestron100Percent)
			{
				return 100;
			}

			// Rounds to the nearest percent, e.g. 32900/658 = 50.0 gives 50; 65535 is
			// special-cased so it gives 100 rather than 100 by rounding chance.
			return (ushort)((float)analog / Crestron1Percent +
				0.5f);
		}

		/// <summary>
		/// Internal method to scale a given value within one range value to a new range.
		/// </summary>
		/// <param name="value">The value to scale within a new range.</param>
		/// <param name="inLow">The value previous minimum value.</param>
		/// <param name="inHigh">The value maximum value for the previous range.</param>
		/// <param name="outLow">The minimum range for the new value.</param>
		/// <param name="outHigh">The maximum range for the new value.</param>
		/// <returns>A new value within a defined range, calculated from a new range.</returns>
		public static short Scale(short value, short inLow, short inHigh, short outLow, short outHigh)
		{
			// Equal input bounds would divide by zero, so outLow is returned.
			if (inHigh == inLow)
			{
				return outLow;
			}

			// The result is not clamped; a value outside the input range maps outside the output
			// range, and the short cast can wrap.
			return (short)(((float)(value - inLow) / (inHigh - inLow) * (outHigh - outLow)) +
				outLow);
		}

		/// <summary>
		/// Convert an Crestron row 0 to 65535 analog value and increment it within the constructed Min and Max values.
		/// </summary>
		/// <param name="analog">0 to 65535 analog value.</param>
		/// <returns>Current value incremented within the Min-Max ordinal range.</returns>
		public ushort IncrementCrestron(ushort analog)
		{
			if (analog < Max)
			{
				++analog;
			}

			return analog;
		}

		/// <summary>
		/// Convert an Crestron row 0 to 65535 analog value and decrement it within the constructed Min and Max values
		/// </summary>
		/// <param name="analog">0 to 65535 analog value.</param>
		/// <returns>Current value decremented within the Min-Max ordinal range.</returns>
		public ushort DecrementCrestron(ushort analog)
		{
			if (analog > Min)
			{
				--analog;
			}

			return analog;
		}

		/// <summary>
		/// Internal method to set our internalTimer to increment or decrement the internal analog value.
		/// </summary>
		/// <param name="raise">Increment up or down through the Min to Max analog values.</param>
		private void modify(bool raise)
		{
			lock (this.lockObject)
			{
				cancelExisting();

				// The first step happens at once; the timer is only created when there is room
				// left to move.
				if (incrementAnalog(raise))
				{
					int firstCancel = cancel;

					// The start delay is at least 1 ms because a Timer interval of 0 is rejected.
					internalTimer = new Timer(Math.Max((int)startTimer, 1))
					{
						AutoReset = false
					};

					internalTimer.Elapsed += (sender, e) =>
					{
						lock (this.lockObject)
						{
							if (firstCancel != this.cancel)
							{
								// The stopped-generation timer is one-shot, so disposing without Stop
								// is enough; the field may already hold a newer timer.
								((Timer)sender).Dispose();
							}
							else
							{
								if (incrementAnalog(raise))
								{
									internalTimer.Interval = Math.Max((int)incrementTimer, 1);

									internalTimer.Start();
								}
							}
						}

						checkForChanges();
					};

					internalTimer.Start();
				}
			}

			checkForChanges();
		}

		/// <summary>
		/// Increment or decrement the current analog value within Min to Max ordinal range.
		/// </summary>
		/// <param name="raise">Increment up or down through the Min to Max analog values.</param>
		/// <returns>True if the analog value does not equal the preset Min or Max value respective to our rise value.</returns>
		private bool incrementAnalog(bool raise)
		{
			ushort analog = analogValue;

			ushort newAnalog;

			if (raise)
			{
				newAnalog = analog < Max
					? (ushort)(analog + 1)
					: Max;
			}
			else
			{
				newAnalog = analog > Min
					? (ushort)(analog - 1)
					: Min;
			}

			valueUpdate(newAnalog);

			// False once the bound is reached, which ends the repeat.
			return raise ? newAnalog < Max : newAnalog > Min;
		}

		/// <summary>
		/// Assigns analogValue value to be the new value passed in and increments the changed counter.
		/// </summary>
		/// <param name="value">The new analog value.</param>
		private void valueUpdate(ushort value)
		{
			analogValue = value;

			// Counts changes so checkForChanges can tell a new value has arrived even when the
			// value itself repeats.
			++changeCount;
		}

		/// <summary>
		/// Stop all of our analog value incrementing controls, like Raise, Lower, and Ramp.
		/// </summary>
		private void cancelExisting()
		{
			++this.cancel; // nullifies any new value while stopping the timer

			if (this.internalTimer == null)
			{
				return;
			}

			this.internalTimer.Stop();

			this.internalTimer.Dispose();

			this.internalTimer = null;
		}

		/// <summary>
		/// Checks for subscriptions to the onAnalogChanged event and returns the values.
		/// </summary>
		private void checkForChanges()
		{
			while (true)
			{
				// Only one thread dispatches at a time; others return and rely on the active
				// dispatcher catching up.
				if (System.Threading.Interlocked.CompareExchange(ref dispatching, 1, 0) != 0)
				{
					return; // another thread has control to invoke onAnalogChanged
				}

				try
				{
					while (true)
					{
						ushort dispatchValue;

						lock (this.lockObject)
						{
							if (changeCount == dispatchedCount)
							{
								break; // caught up with all the changes.
							}

							// Only the latest value is sent; several quick changes can collapse
							// into one callback.
							dispatchedCount = changeCount;

							dispatchValue = analogValue;
						}

						try
						{
							onAnalogChanged?.Invoke(dispatchValue); // do our call - a value could have been queued up
						}
						catch (Exception e)
						{
							onException?.Invoke(@"checkForChanges()", e);
						}
					}
				}
				finally
				{
					// Releases the dispatching flag.
					System.Threading.Volatile.Write(ref dispatching, 0);
				}

				// Exit this while condition; all other counts are in line.
				lock (this.lockObject)
				{
					// Rechecked after releasing the flag because a change made just before release
					// would otherwise have no dispatcher.
					if (changeCount == dispatchedCount)
					{
						break;
					}
				}

				// we ran out of time and fell behind in the other thread, double checking to make sure.
			}
		}
	}
}
