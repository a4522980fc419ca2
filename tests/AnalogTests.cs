/*
 * Tests pin down SOLNOTECAnalog: timed raise and lower repeats bounded by Min and Max, ramps,
 * onAnalog notification rules, handler exceptions routed to onException, and the static
 * conversions. Timer tests poll with TestController.WaitFor, then sleep to show that no further
 * step arrives after a stop.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class AnalogTests
    {
        [Fact]
        public void RaiseStepsAtOnceThenRepeatsUntilReleased()
        {
            // Raise(true) must step once synchronously, so seen[0] is read before any wait; the
            // first step from the default value gives 1.
            using (SOLNOTECAnalog analog = new SOLNOTECAnalog { startTimer = 10 })
            {
                List<ushort> seen = new List<ushort>();
                analog.onAnalog += seen.Add;
                analog.Raise(true);
                Assert.Equal(1, seen[0]);
                Assert.True(TestController.WaitFor(() => analog.uShortValue >= 5));
                // The first sleep lets a step already in flight land. The value captured then must
                // survive the second sleep and equal the last notification, which shows the repeat
                // stopped.
                analog.Raise(false);
                Thread.Sleep(30);
                ushort held = analog.uShortValue;
                Thread.Sleep(60);
                Assert.Equal(held, analog.uShortValue);
                Assert.Equal(held, seen[seen.Count - 1]);
            }
        }

        [Fact]
        public void RaiseRepeatsAtTheIncrementRateAfterTheStartDelay()
        {
            // After the short start delay the first repeat takes the value to 2. incrementTimer is
            // large enough that no later step fits inside the 200 ms sleep, which separates the
            // start delay from the repeat rate.
            using (SOLNOTECAnalog analog = new SOLNOTECAnalog { startTimer = 1, incrementTimer = 10000 })
            {
                analog.Raise(true);
                Assert.True(TestController.WaitFor(() => analog.uShortValue == 2));
                Thread.Sleep(200);
                Assert.Equal(2, analog.uShortValue);
            }
        }

        [Fact]
        public void RaiseAndLowerRepeatOnlyToTheBounds()
        {
            using (SOLNOTECAnalog analog = new SOLNOTECAnalog { startTimer = 1, Min = 2, Max = 6 })
            {
                analog.uShortValue = 4;
                analog.Raise(true);
                Assert.True(TestController.WaitFor(() => analog.uShortValue == 6));
                // Raise is never released, yet Lower(true) must still carry the value down to Min
                // 2 and hold it there.
                analog.Lower(true);
                Assert.True(TestController.WaitFor(() => analog.uShortValue == 2));
                Thread.Sleep(30);
                Assert.Equal(2, analog.uShortValue);
            }
        }

        [Theory]
        [InlineData(true, 200, 100)]
        [InlineData(true, 100, 100)]
        [InlineData(false, 0, 10)]
        public void RaiseAndLowerOutsideTheRangeLandOnTheBound(bool raise, ushort start, ushort expected)
        {
            // Assigning uShortValue notifies nothing, so seen holds only the Raise or Lower
            // result. 200 lands on Max 100, 100 stays at 100, and 0 lands on Min 10, each with
            // exactly one notification.
            using (SOLNOTECAnalog analog = new SOLNOTECAnalog { startTimer = 1, Min = 10, Max = 100 })
            {
                List<ushort> seen = new List<ushort>();
                analog.onAnalog += seen.Add;
                analog.uShortValue = start;
                if (raise) analog.Raise(true); else analog.Lower(true);
                Thread.Sleep(20);
                Assert.Equal(expected, analog.uShortValue);
                Assert.Equal(new[] { expected }, seen);
            }
        }

        [Fact]
        public void RampReachesTheTargetBothWays()
        {
            using (SOLNOTECAnalog up = new SOLNOTECAnalog())
            using (SOLNOTECAnalog down = new SOLNOTECAnalog { uShortValue = 1000 })
            {
                List<ushort> seen = new List<ushort>();
                up.onAnalog += seen.Add;
                up.Ramp(100);
                down.Ramp(7);
                Assert.True(TestController.WaitFor(() => up.uShortValue == 100 && down.uShortValue == 7));
                // The sleep after both analogs arrive checks that neither ramp overshoots or keeps
                // running.
                Thread.Sleep(200);
                Assert.Equal(100, up.uShortValue);
                Assert.Equal(7, down.uShortValue);
                Assert.Equal(100, seen[seen.Count - 1]);
            }
        }

        [Fact]
        public void UpdateAnalogAndEqualRampNotifyEveryCall()
        {
            using (SOLNOTECAnalog analog = new SOLNOTECAnalog())
            {
                List<ushort> seen = new List<ushort>();
                // updateAnalog notifies even when the value is unchanged, and Ramp to the current
                // value notifies once, giving three 5s. After the handler is removed, 6 is still
                // stored.
                SOLNOTECAnalogChanged handler = seen.Add;
                analog.onAnalog += handler;
                analog.updateAnalog(5);
                analog.updateAnalog(5);
                analog.Ramp(5);
                analog.onAnalog -= handler;
                analog.updateAnalog(6);
                Assert.Equal(new ushort[] { 5, 5, 5 }, seen);
                Assert.Equal(6, analog.uShortValue);
            }
        }

        [Fact]
        public void HandlerExceptionGoesToOnException()
        {
            using (SOLNOTECAnalog analog = new SOLNOTECAnalog())
            {
                Exception caught = null;
                // A throwing subscriber must not escape updateAnalog, and the value is still
                // stored.
                analog.onException = (where, e) => caught = e;
                analog.onAnalog += v => throw new InvalidOperationException();
                analog.updateAnalog(3);
                Assert.IsType<InvalidOperationException>(caught);
                Assert.Equal(3, analog.uShortValue);
            }
        }

        [Theory]
        [InlineData(-5, 0)]
        [InlineData(50, 32900)]
        [InlineData(100, 65535)]
        public void ToCrestronClampsPercentages(int percentage, ushort expected)
        {
            // Out-of-range percentages clamp to 0 and 65535.
            Assert.Equal(expected, SOLNOTECAnalog.ToCrestron(percentage));
        }

        [Theory]
        [InlineData(328, 0)]
        [InlineData(329, 1)]
        [InlineData(65535, 100)]
        public void FromCrestronRoundsToTheNearestPercent(ushort analog, ushort expected)
        {
            // 328 and 329 sit on either side of the boundary between 0 and 1 percent.
            Assert.Equal(expected, SOLNOTECAnalog.FromCrestron(analog));
        }

        /// <summary>
        /// Row two shows that values outside the input range extrapolate rather than clamp: 200 on
        /// 0..100 maps to 20 on 0..10. Row three shows that an empty input range, 3..3, returns
        /// outLow.
        /// </summary>
        [Theory]
        [InlineData(50, 0, 100, 0, 1000, 500)]
        [InlineData(200, 0, 100, 0, 10, 20)]
        [InlineData(5, 3, 3, 7, 9, 7)]
        public void ScaleMapsRangesLinearly(short value, short inLow, short inHigh, short outLow, short outHigh, short expected)
        {
            Assert.Equal(expected, SOLNOTECAnalog.Scale(value, inLow, inHigh, outLow, outHigh));
        }

        [Theory]
        [InlineData(true, 15, 16)]
        [InlineData(true, 20, 20)]
        [InlineData(false, 15, 14)]
        [InlineData(false, 10, 10)]
        public void IncrementAndDecrementStopAtMaxAndMin(bool up, ushort value, ushort expected)
        {
            // The step functions move one unit, 15 to 16 or 14, and hold at Max 20 and Min 10.
            SOLNOTECAnalog analog = new SOLNOTECAnalog { Min = 10, Max = 20 };
            Assert.Equal(expected, up ? analog.IncrementCrestron(value) : analog.DecrementCrestron(value));
        }
    }
}
