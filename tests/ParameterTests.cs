/*
 * Checks the Parameter set point rules. A value outside the range is refused before any event
 * runs. An accepted value raises ValidatingSetPoint, then SetPointChanged, and clears
 * IsAtSetPoint.
 */
using System;
using System.Collections.Generic;
using JalviRel.DeviceInterface;
using Xunit;

namespace LegacyController.Tests
{
    public class ParameterTests
    {
        static Parameter NewTemperature()
        {
            // The range is 100 to 500 K, and the reading values start empty.
            return new Parameter("Temperature", "K", 100, 500, new Dictionary<string, double>());
        }

        [Fact]
        public void SetPointOutsideTheRangeIsRefused()
        {
            Parameter temperature = NewTemperature();
            temperature.SetPoint = 300;
            bool raised = false;
            // The handler is attached after the valid set, so it records only the refused
            // attempts.
            temperature.ValidatingSetPoint += (s, e) => raised = true;

            // Both values fail the range check, which comes before ValidatingSetPoint, so the set
            // point stays 300.
            Assert.Throws<DeviceUserMsgException>(() => temperature.SetPoint = 500.5);
            Assert.Throws<DeviceUserMsgException>(() => temperature.SetPoint = 99);
            Assert.Equal(300, temperature.SetPoint);
            Assert.False(raised);
        }

        [Fact]
        public void NewSetPointIsValidatedThenChangedAndClearsIsAtSetPoint()
        {
            Parameter temperature = NewTemperature();
            temperature.SetPoint = 300;
            temperature.SetPointHasNowBeenReached();
            Assert.True(temperature.IsAtSetPoint);

            List<string> seen = new List<string>();
            // Each handler reads SetPoint when it runs: validating still sees 300, and changed
            // sees 500.
            temperature.ValidatingSetPoint += (s, e) => seen.Add("validating " + temperature.SetPoint);
            temperature.SetPointChanged += (s, e) => seen.Add("changed " + temperature.SetPoint);
            // 500 equals Maximum and is accepted, because the bounds are inclusive.
            temperature.SetPoint = 500;

            Assert.Equal(new[] { "validating 300", "changed 500" }, seen);
            Assert.False(temperature.IsAtSetPoint);
        }
    }
}
