/*
 * For each settings type, a StabPeriod change is offered to ValidatingSetting before it is taken.
 * A cancelled change must throw ArgumentException naming the property, keep the old value and
 * raise no SettingChanged.
 */
using System;
using System.Collections.Generic;
using JalviRel.DeviceInterface;
using JalviRel.DeviceInterface.LegacyController;
using Xunit;

namespace LegacyController.Tests
{
    public class SettingsTests
    {
        [Theory]
        [InlineData(typeof(Eurotherm2xxxSettings))]
        [InlineData(typeof(Lakeshore331Settings))]
        public void SetIsValidatedThenReported(Type type)
        {
            Settings settings = (Settings)Activator.CreateInstance(type);
            dynamic view = settings;
            List<string> changed = new List<string>();
            settings.SettingChanged += (s, e) => changed.Add(e.PropertyName);

            view.StabPeriod = 40;
            // This is attached after the first set, and it cancels only StabPeriod values above
            // 300, so 301 is refused.
            settings.ValidatingSetting += (s, e) => e.Cancel = e.PropertyName == "StabPeriod" && (int)e.Value > 300;

            ArgumentException ex = Assert.Throws<ArgumentException>(() => view.StabPeriod = 301);
            Assert.Equal("StabPeriod", ex.ParamName);
            Assert.Equal(40, (int)view.StabPeriod);
            // Only the accepted set of 40 is reported.
            Assert.Equal(new[] { "StabPeriod" }, changed);
        }
    }
}
