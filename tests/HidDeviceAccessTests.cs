/*
 * Tests the HID library in-process against the simulated lightbar, whose Present flag and
 * RaiseDeviceChange let a test pull the bar out, plug it back in and raise device events. The
 * library hands out one shared instance, so Dispose puts the bar back and disconnects that
 * instance, and the next test connects anew. Results are read from the reports the bar received
 * and from the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HidDeviceAccessLibrary;
using Stubs;
using Xunit;

// The library's shared instance and the simulated lightbar are one per process, as is the host's pipe.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class HidDeviceAccessTests : IDisposable
    {
        private readonly List<string> _log = new List<string>();

        public void Dispose()
        {
            Lightbar.Present = true;
            HidDeviceAccess.GetHidDeviceAccessInstance.DisconnectFromDevice();
        }

        private async Task<HidDeviceAccess> ConnectWithLogger()
        {
            var device = HidDeviceAccess.GetHidDeviceAccessInstance;
            // The first send makes the connection, so _log collects only what happens after it.
            await device.SendEffectToDevice(new SetEffectType());
            device.SetLogger(_log.Add);

            return device;
        }

        [Fact]
        public async Task SendEffectToDevice_WritesNineByteFeatureReport()
        {
            var device = HidDeviceAccess.GetHidDeviceAccessInstance;

            await device.SendEffectToDevice(new SetEffectType());
            // A default SetEffectType gives LED status 2, effect 1, speed 11, light 2 and
            // direction 3 at positions 2 to 5 and 7. Position 1 holds 0x08, and positions 0, 6 and
            // 8 are zero.
            Assert.Equal(new byte[] { 0x00, 0x08, 2, 1, 11, 2, 0x00, 3, 0x00 }, Lightbar.Received.Last());

            await device.SendEffectToDevice(new SetEffectType { LedStatus = 1, Effect = 17, Speed = 10, Light = 100, Direction = 1 });
            Assert.Equal(new byte[] { 0x00, 0x08, 1, 17, 10, 100, 0x00, 1, 0x00 }, Lightbar.Received.Last());
        }

        [Fact]
        public async Task GetHidDeviceAccessInstance_WithBarOut_ConnectsAtFirstSendOnceBarIsIn()
        {
            HidDeviceAccess.GetHidDeviceAccessInstance.DisconnectFromDevice();
            Lightbar.Present = false;
            var device = HidDeviceAccess.GetHidDeviceAccessInstance;
            var count = Lightbar.Received.Count;

            await device.SendEffectToDevice(new SetEffectType());
            // With the bar out, no report arrives and no exception leaves the send.
            Assert.Equal(count, Lightbar.Received.Count);

            Lightbar.Present = true;
            await device.SendEffectToDevice(new SetEffectType());
            Assert.Equal(count + 1, Lightbar.Received.Count);
            // The connected instance has exactly one removal handler listening.
            Assert.Equal(1, Lightbar.RaiseDeviceChange(3));
        }

        [Fact]
        public async Task GetFwVerison_ReadsVersionBackFromFeatureReport()
        {
            Lightbar.FirmwareVersion = new byte[] { 2, 7, 1, 9 };

            var version = await HidDeviceAccess.GetHidDeviceAccessInstance.GetFwVerison();

            // The request carries command 0x80 and zeros. The bar answers with the four version
            // bytes after 0x80, and they are read back as high, low, test and custom.
            Assert.Equal(new byte[] { 0x00, 0x80, 0, 0, 0, 0, 0, 0, 0 }, Lightbar.Received.Last());
            Assert.Equal(new uint[] { 2, 7, 1, 9 }, new[] { version.HighVer, version.LowVer, version.TestVer, version.CustomVer });
        }

        [Fact]
        public async Task DisconnectFromDevice_NextInstanceConnectsAnew()
        {
            var first = HidDeviceAccess.GetHidDeviceAccessInstance;
            await first.SendEffectToDevice(new SetEffectType());

            first.DisconnectFromDevice();
            // No handler is reached, so disconnecting leaves nothing listening for removal.
            Assert.Equal(0, Lightbar.RaiseDeviceChange(3));
            var second = HidDeviceAccess.GetHidDeviceAccessInstance;
            var count = Lightbar.Received.Count;
            await second.SendEffectToDevice(new SetEffectType());

            // After a disconnect the getter builds a new instance, which connects at its first
            // send.
            Assert.NotSame(first, second);
            Assert.Equal(count + 1, Lightbar.Received.Count);
        }

        [Fact]
        public async Task DeviceChangeEvents_RemovalClosesHandleAndArrivalReopensIt()
        {
            var device = await ConnectWithLogger();

            Lightbar.Present = false;
            // Raising removal after pulling the bar lets the next send pass with nothing logged,
            // unlike DeviceErrors below.
            Lightbar.RaiseDeviceChange(3);
            await device.SendEffectToDevice(new SetEffectType());

            Lightbar.Present = true;
            // One arrival handler is listening, and the send after it reaches the bar.
            Assert.Equal(1, Lightbar.RaiseDeviceChange(2));
            var count = Lightbar.Received.Count;
            await device.SendEffectToDevice(new SetEffectType { Effect = 6 });

            Assert.Empty(_log);
            Assert.Equal(count + 1, Lightbar.Received.Count);
        }

        [Fact]
        public async Task DeviceErrors_ReachLoggerAndReadGivesZeroVersion()
        {
            var device = await ConnectWithLogger();
            // No removal event is raised, so the send meets the missing device itself.
            Lightbar.Present = false;

            await device.SendEffectToDevice(new SetEffectType());
            // The single entry starts with the exception type and message.
            Assert.StartsWith("System.IO.IOException: The device is not connected.", Assert.Single(_log));

            var version = await device.GetFwVerison();
            // The version read adds two more entries and gives zeros.
            Assert.Equal(3, _log.Count);
            Assert.Equal(0u, version.HighVer);
        }

        [Fact]
        public void EffectSettingDictionary_MapsSeventeenNamesToCodesOneToSeventeen()
        {
            var effects = new EffectValue().EffectSettingDictionary;

            // The values come back in order, 1 to 17.
            Assert.Equal(Enumerable.Range(1, 17), effects.Values);
            Assert.Equal(1, effects["Blank"]);
            Assert.Equal(10, effects["Alert"]);
            Assert.Equal(17, effects["Error"]);
        }
    }
}
