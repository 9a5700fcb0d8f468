// Stand-in for the WinRT device APIs (Windows.Devices.Enumeration, Windows.Devices.HumanInterfaceDevice)
// that HidDeviceAccess.cs calls. They are Windows-only and the lightbar is a device, so a simulated
// lightbar answers here: it prints each feature report it receives in hex on standard output.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.HumanInterfaceDevice;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Stubs
{
    /// <summary>
    /// The simulated lightbar, present from the start; its public members are for tests and examples.
    /// </summary>
    public static class Lightbar
    {
        internal const string Id = "HID#VID_048D&PID_6007#Lightbar";
        internal static readonly string Selector = HidDevice.GetDeviceSelector(0xFF03, 0x01, 0x048D, 0x6007);

        // Mono may finalize Console's stream at exit before a finalizer that sends a report, so the
        // bar prints through a standard output stream of its own that is never finalized.
        private static readonly Stream _standardOutput = Console.OpenStandardOutput();
        private static readonly List<byte[]> _received = new List<byte[]>();
        private static bool _present = true;

        /// <summary>
        /// Counts the times the bar was pulled out; a handle opened before that no longer works.
        /// </summary>
        internal static int Removals { get; private set; }

        static Lightbar() => GC.SuppressFinalize(_standardOutput);

        /// <summary>
        /// Puts the bar in or out; the device-change event is raised separately.
        /// </summary>
        public static bool Present
        {
            get => _present;
            set
            {
                if (_present && !value) Removals++;
                _present = value;
            }
        }

        /// <summary>
        /// High, low, test and custom version.
        /// </summary>
        public static byte[] FirmwareVersion { get; set; } = { 1, 0, 0, 0 };

        public static IReadOnlyList<byte[]> Received
        {
            get { lock (_received) return _received.ToList(); }
        }

        /// <summary>
        /// Raises Win32_DeviceChangeEvent with EventType 2 (arrival) or 3 (removal), and gives the
        /// number of handlers that it reached.
        /// </summary>
        public static int RaiseDeviceChange(int eventType) => ManagementEventWatcher.Raise(eventType);

        internal static void Receive(byte[] report)
        {
            var line = Encoding.ASCII.GetBytes(
                "Lightbar received: " + BitConverter.ToString(report).Replace('-', ' ') + Environment.NewLine);
            _standardOutput.Write(line, 0, line.Length);
            _standardOutput.Flush();
            lock (_received) _received.Add(report);

            FeatureReport = report;
            if (report[1] == 0x80)
            {
                FeatureReport = new byte[9];
                FeatureReport[1] = 0x80;
                Array.Copy(FirmwareVersion, 0, FeatureReport, 2, 4);
            }
        }

        /// <summary>
        /// What a read gives: the last report received, or the version after the version command.
        /// </summary>
        internal static byte[] FeatureReport { get; private set; } = new byte[9];
    }
}

namespace Windows.Devices.Enumeration
{
    public class DeviceInformation
    {
        public string Id { get; private set; }

        public static Task<DeviceInformationCollection> FindAllAsync(string aqsFilter)
        {
            var found = new List<DeviceInformation>();
            if (Stubs.Lightbar.Present && aqsFilter == Stubs.Lightbar.Selector)
            {
                found.Add(new DeviceInformation { Id = Stubs.Lightbar.Id });
            }

            return Task.FromResult(new DeviceInformationCollection(found));
        }
    }

    public class DeviceInformationCollection : ReadOnlyCollection<DeviceInformation>
    {
        internal DeviceInformationCollection(IList<DeviceInformation> list) : base(list) { }
    }

    public class DeviceWatcher { }

    public class DeviceAccessInformation { }

    public class DeviceAccessChangedEventArgs
    {
        public DeviceAccessStatus Status { get; private set; }
    }

    public enum DeviceAccessStatus
    {
        Allowed,
        DeniedByUser,
        DeniedBySystem
    }
}

namespace Windows.Devices.HumanInterfaceDevice
{
    public sealed class HidDevice : IDisposable
    {
        private readonly int _removalsAtOpen = Stubs.Lightbar.Removals;

        public static string GetDeviceSelector(ushort usagePage, ushort usageId, ushort vendorId, ushort productId)
        {
            return $"HID UsagePage {usagePage:X4} UsageId {usageId:X4} VID {vendorId:X4} PID {productId:X4}";
        }

        public static Task<HidDevice> FromIdAsync(string deviceId, FileAccessMode accessMode)
        {
            return Task.FromResult(Stubs.Lightbar.Present && deviceId == Stubs.Lightbar.Id ? new HidDevice() : null);
        }

        public HidFeatureReport CreateFeatureReport() => new HidFeatureReport();

        public Task<uint> SendFeatureReportAsync(HidFeatureReport featureReport)
        {
            CheckPresent();
            var report = ((ByteBuffer)featureReport.Data).Bytes;
            Stubs.Lightbar.Receive(report);

            return Task.FromResult((uint)report.Length);
        }

        public Task<HidFeatureReport> GetFeatureReportAsync()
        {
            CheckPresent();

            return Task.FromResult(new HidFeatureReport { Data = new ByteBuffer(Stubs.Lightbar.FeatureReport) });
        }

        public void Dispose() { }

        private void CheckPresent()
        {
            if (!Stubs.Lightbar.Present || _removalsAtOpen != Stubs.Lightbar.Removals)
            {
                throw new IOException("The device is not connected.");
            }
        }
    }

    public sealed class HidFeatureReport
    {
        public IBuffer Data { get; set; }
    }
}
