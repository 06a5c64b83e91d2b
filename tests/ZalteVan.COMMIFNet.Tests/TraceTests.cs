/*
 * Checks COMMIF's transfer tracing, switched by the private static BooleanSwitch commSwitch, which
 * the tests reach by reflection. The constructor routes Trace output into a StringWriter through a
 * new listener and opens the current driver. Dispose turns the switch off and removes the
 * listener, so later tests neither trace nor write into this buffer.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;
using ZalteVan.COMMIFNet;

namespace ZalteVan.COMMIFNet.Tests
{
    public class TraceTests : StandInTest
    {
        private StringWriter traced = new StringWriter();
        private TextWriterTraceListener listener;
        /// <summary>
        /// Every instance reads the same static switch, so a change made by one test lasts until
        /// Dispose resets it.
        /// </summary>
        private BooleanSwitch commSwitch = (BooleanSwitch)typeof(COMMIF).GetField("commSwitch", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        public TraceTests()
        {
            listener = new TextWriterTraceListener(traced);
            Trace.Listeners.Add(listener);
            COMMIF.CurrentInstance.Open();
        }

        public override void Dispose()
        {
            commSwitch.Enabled = false;
            Trace.Listeners.Remove(listener);
            base.Dispose();
        }

        [Fact]
        public void TransfersAreNotTracedWhileCommSwitchIsOff()
        {
            COMMIF.CurrentInstance.ReadSDA(EarType.Left, new byte[3], 24, 24);
            COMMIF.CurrentInstance.ReadI2C(EarType.Left, 4);
            // With the switch off, neither an SDA nor an I2C transfer writes anything.
            Assert.Equal("", traced.ToString());
        }

        [Fact]
        public void AnAllZeroArrayIsTracedAsItsSummarySays()
        {
            commSwitch.Enabled = true;
            COMMIF.CurrentInstance.ReadI2C(EarType.Left, 4);
            // The four-byte read is expected to be all zero and traced as this one line; Trim
            // drops the trailing line break.
            Assert.Equal("ReadI2C: Data: 0:0 ...", traced.ToString().Trim());
        }
    }
}
