/*
 * Talks to one HID device through feature reports. A single shared instance finds the device by
 * usage page, usage id, vendor id and product id, opens it for read and write, and sends 8-byte
 * commands or reads a 9-byte report back. The constructor starts the first connect. Each write or
 * read waits for that attempt and reconnects on its own when no device handle is held. After the
 * first successful open, two WMI device change watchers run handlers that reopen or dispose the
 * handle as devices are plugged in or pulled out, and all these paths read and set the same
 * instance fields.
 */
using System;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Devices.HumanInterfaceDevice;
using Windows.Storage;
using Windows.Storage.Streams;
using Infrastructure.Models;

namespace HidDeviceAccessLibrary
{
    /// <summary>
    /// Sealed with a private constructor, so instances come only from GetHidDeviceAccessInstance.
    /// </summary>
    public sealed class HidDeviceAccess
    {
        public delegate void LogDelegate(string Message);
        /// <summary>
        /// Null until SetLogger is called; exceptions caught in reads and writes are passed here
        /// through ?.Invoke and are otherwise dropped.
        /// </summary>
        private LogDelegate _logger;

        public void SetLogger(LogDelegate logger) => _logger = logger;

        private static HidDeviceAccess _hidDeviceAccess = null;
        private static readonly object _singletonCreationLock = new object();

        /// <summary>
        /// Eight bytes: the version header followed by seven zeros; DeviceWriteAsync sends it only
        /// when this length equals WriteBufferSize.
        /// </summary>
        private readonly byte[] _getVersionCmd = new byte[] { (byte)DefaultValue.GetVersionHeader, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        private HidDevice _device;
        /// <summary>
        /// Connected means only that a HidDevice handle is held; it turns false when the handle is
        /// disposed on removal or close.
        /// </summary>
        private bool IsDeviceConnected => _device != null;
        /// <summary>
        /// Set once and never rerun; after it completes, awaiting it returns at once, and later
        /// reconnects go through ConnectToDevice directly.
        /// </summary>
        private readonly Task<bool> _firstConnect;

        private DeviceAccessInformation _deviceAccessInformation;
        private DeviceInformation _deviceInformation;
        private DataReader _dataReaderObject;
        private DataWriter _dataWriterObject;

        private HidFeatureReport _getHidFeatureReport;
        private HidFeatureReport _setHidFeatureReport;

        private DeviceWatcher _deviceWatcher;
        private bool _watcherStarted;
        /// <summary>
        /// Gates reopening in OnDeviceAdded and OnDeviceAccessChanged; it takes the result of the
        /// last reopen, so a reopen that yields no device stops further automatic reopens until
        /// CloseDevice sets it true again.
        /// </summary>
        private bool _isEnabledAutoReconnect;

        /// <summary>
        /// One watcher per device change event type; RegisterForDeviceWatcherEvents sets their
        /// queries and handlers, and StartDeviceWatcher starts them.
        /// </summary>
        private readonly ManagementEventWatcher watcherAdd = new ManagementEventWatcher();
        private readonly ManagementEventWatcher watcherRemove = new ManagementEventWatcher();

        private HidDeviceAccess()
        {
            _device = null;
            _deviceInformation = null;
            _deviceAccessInformation = null;
            _dataReaderObject = null;
            _dataWriterObject = null;
            _setHidFeatureReport = null;
            _getHidFeatureReport = null;

            _watcherStarted = false;
            _isEnabledAutoReconnect = true;

            // The constructor starts the connect without awaiting it, so the instance can be
            // returned before the device is open; reads and writes wait for it to finish before
            // they try a connect of their own.
            _firstConnect = ConnectToDevice();
        }

        public static HidDeviceAccess GetHidDeviceAccessInstance
        {
            get
            {
                // Double-checked creation: the outer test skips the lock once an instance exists,
                // and the inner test stops two threads that both saw null from each building an
                // instance.
                if (_hidDeviceAccess == null)
                {
                    lock (_singletonCreationLock)
                    {
                        if (_hidDeviceAccess == null)
                        {
                            _hidDeviceAccess = new HidDeviceAccess();
                        }
                    }
                }

                return _hidDeviceAccess;
            }
        }

        public void DisconnectFromDevice()
        {
            // With no handle held, CloseDevice is skipped, so the watchers and cached device
            // information are left as they are.
            if (IsDeviceConnected)
            {
                CloseDevice();
            }
        }

        public async Task SendEffectToDevice(SetEffectType EffectType)
        {
            // Sized by the same constant DeviceWriteAsync checks, so its length test passes; bytes
            // 5 and 7 are sent as zero.
            byte[] CMD_BUF = new byte[DataWriterObjectSettings.WriteBufferSize];
            CMD_BUF[0] = (byte)DefaultValue.SetEffectHeader;
            CMD_BUF[1] = (byte)EffectType.LedStatus;
            CMD_BUF[2] = (byte)EffectType.Effect;
            CMD_BUF[3] = (byte)EffectType.Speed;
            CMD_BUF[4] = (byte)EffectType.Light;
            CMD_BUF[5] = 0;
            CMD_BUF[6] = (byte)EffectType.Direction;
            CMD_BUF[7] = 0;

            // The byte count from the write is not used here, so the caller cannot tell whether
            // the command reached the device.
            await DeviceWriteAsync(CMD_BUF);
        }

        public async Task<FwVersion> GetFwVerison()
        {
            // The version comes back as a separate feature report read after the request; when no
            // report is read, FwVersion is built from a buffer of all zeros.
            await DeviceWriteAsync(_getVersionCmd);
            return new FwVersion(await DeviceReadAsync());
        }

        private async Task<bool> ConnectToDevice()
        {
            // Returns true only when a matching device was found and opened. When a handle is
            // already held, the disconnect below runs CloseDevice, which also stops the watchers
            // and clears the static instance before the new search.
            bool succcessfullyConnected = false;

            //Close any existing HID Device communications before trying to open the device
            if (IsDeviceConnected) { DisconnectFromDevice(); }

            //Initialize Device and prepare for writting or reading.
            if (await InitializeDevice())
            {
                //Open Device - Got to Connected State.
                if (await OpenDeviceAsync())
                {
                    succcessfullyConnected = true;

                    // The WMI watchers are started only when not running and only after the device
                    // has opened, so plug events are not seen until a first successful connect.
                    if (!_watcherStarted)
                    {
                        StartDeviceWatcher();
                    }
                }
            }

            return succcessfullyConnected;
        }

        private async Task<uint> DeviceWriteAsync(byte[] message)
        {
            // Returns the number of bytes the device accepted, or 0 when no device could be
            // connected, the length did not match, or the send threw.
            uint writeBytes = 0;
            //This function accepts a byte array which is the report buffer to send, Report Id 0 is written before it.

            await Task.WhenAny(_firstConnect);
            //VerifyConnectToDevice was successful.
            if (IsDeviceConnected || await ConnectToDevice())
            {
                //Make sure buffer is correct size. Currently this device driver uses 8 bytes data + 1 byte Report Id.
                if (message.Length == DataWriterObjectSettings.WriteBufferSize)
                {
                    try
                    {
                        _setHidFeatureReport = _device.CreateFeatureReport();

                        _dataWriterObject = new DataWriter();
                        _dataWriterObject.WriteByte(0x00);
                        _dataWriterObject.WriteBytes(message);

                        // DetachBuffer hands the written bytes over as the report data and leaves
                        // the writer empty.
                        _setHidFeatureReport.Data = _dataWriterObject.DetachBuffer();

                        writeBytes = await _device.SendFeatureReportAsync(_setHidFeatureReport);
                    }
                    catch (Exception ex)
                    {
                        _logger?.Invoke(NssDebugLogger.ExceptionMessageFormatter(ex));
                    }
                    finally
                    {
                        // The finally clears the shared report and writer fields whether the send
                        // worked or threw, so a later call starts without a leftover report or
                        // writer.
                        _setHidFeatureReport = null;
                        _dataWriterObject?.DetachStream();
                        _dataWriterObject = null;
                    }
                }
            }

            return writeBytes;
        }

        private async Task<byte[]> DeviceReadAsync()
        {
            //Reserving the read buffer with all 0's
            //buffer[0] preset to report ID 0x00.
            //buffer[1] - 8 will be the report buffer.
            byte[] buffer = new byte[9];

            // Waits on the first connect for the same reason as DeviceWriteAsync, then reconnects
            // only when no handle is held.
            await Task.WhenAny(_firstConnect);
            //VerifyConnectToDevice was successful.
            if (IsDeviceConnected || await ConnectToDevice())
            {
                try
                {
                    // With no report id given, the default feature report is requested; a null
                    // result leaves the buffer as all zeros.
                    _getHidFeatureReport = await _device.GetFeatureReportAsync();

                    if (_getHidFeatureReport != null)
                    {
                        _dataReaderObject = DataReader.FromBuffer(_getHidFeatureReport.Data);

                        // ReadBytes fills all nine bytes; if the report holds fewer, the read
                        // throws and the exception is logged below, and a longer report yields
                        // only its first nine bytes.
                        _dataReaderObject.ReadBytes(buffer);
                    }
                }
                catch (Exception ex)
                {
                    _logger?.Invoke(NssDebugLogger.ExceptionMessageFormatter(ex));
                }
                finally
                {
                    _getHidFeatureReport = null;
                    _dataReaderObject?.DetachStream();
                    _dataReaderObject = null;
                }
            }

            // On any failure the caller still gets a 9-byte buffer, so a failed read and an
            // all-zero report look the same.
            return buffer;
        }

        private async Task<bool> InitializeDevice()
        {
            bool searchStatus = false;
            //Find and select our desired device interface/in/out HID descriptor endpoints.

            //Get a unique device ID selection string for our device using USB VID/PID
            string deviceSelection = HidDevice.GetDeviceSelector(DeviceInfo.UsagePage, DeviceInfo.UsageId, DeviceInfo.Vid, DeviceInfo.Pid);

            // A new query stops a running WMI watcher, so the handlers and queries are set only
            // while the watchers are stopped.
            if (!_watcherStarted)
            {
                RegisterForDeviceWatcherEvents();
            }

            DeviceInformationCollection DevicePoints = await DeviceInformation.FindAllAsync(deviceSelection);

            //Did we find our device?
            if (DevicePoints.Any())
            {
                // With more than one match, only the first is used, and its Id is what
                // OpenDeviceAsync opens.
                _deviceInformation = DevicePoints[0];

                searchStatus = true;
            }

            return searchStatus;
        }

        private async Task<bool> OpenDeviceAsync()
        {
            bool deviceOpen = false;

            // Uses the information cached by InitializeDevice, which the event handlers also rely
            // on later. FromIdAsync can return null instead of a device, and here that counts as a
            // failed open.
            _device = await HidDevice.FromIdAsync(_deviceInformation.Id, FileAccessMode.ReadWrite);

            if (_device != null)
            {
                deviceOpen = true;
            }

            return deviceOpen;
        }

        private void CloseDevice()
        {
            if (_device != null)
            {
                CloseCurrentlyConnectedDevice();
            }

            if (_watcherStarted)
            {
                // The watchers are stopped before their handlers are removed, so no plug event
                // reopens the device after the close.
                StopDeviceWatcher();
                UnregisterFromDeviceWatcherEvents();
            }

            _deviceWatcher = null;

            if (_deviceAccessInformation != null)
            {
                _deviceAccessInformation = null;
            }

            _deviceInformation = null;

            // Clearing the static instance makes the next GetHidDeviceAccessInstance build a new
            // object whose constructor starts its own connect, while callers holding this object
            // keep using it.
            _hidDeviceAccess = null;

            // Reset so that, after the next connect, the add handler may reopen again even if an
            // earlier reopen failed.
            _isEnabledAutoReconnect = true;
        }

        private void CloseCurrentlyConnectedDevice()
        {
            if (_device != null)
            {
                // Only the handle is released; the watchers and cached device information stay, so
                // OnDeviceAdded can reopen the same device id later.
                _device.Dispose();
                _device = null;
            }
        }

        private void UnregisterFromDeviceWatcherEvents()
        {
            // Removing a handler that is not attached does nothing, so this can run whether or not
            // registration happened.
            var deviceAdded = new WqlEventQuery(
                "SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2");

            watcherAdd.EventArrived -= OnDeviceAdded;
            watcherAdd.Query = deviceAdded;

            var deviceRemoved = new WqlEventQuery(
                "SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 3");

            watcherRemove.EventArrived -= OnDeviceRemoved;
            watcherRemove.Query = deviceRemoved;
        }

        private void RegisterForDeviceWatcherEvents()
        {
            var deviceAdded = new WqlEventQuery(
                "SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2");

            // Each handler is removed before it is added, so failed connect attempts do not stack it.
            watcherAdd.EventArrived -= OnDeviceAdded;
            watcherAdd.EventArrived += OnDeviceAdded;
            watcherAdd.Query = deviceAdded;

            var deviceRemoved = new WqlEventQuery(
                "SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 3");

            watcherRemove.EventArrived -= OnDeviceRemoved;
            watcherRemove.EventArrived += OnDeviceRemoved;
            watcherRemove.Query = deviceRemoved;
        }

        private void StartDeviceWatcher()
        {
            _watcherStarted = true;

            // Started watchers raise EventArrived on their own threads, so the handlers below run
            // outside the caller's thread.
            watcherAdd.Start();
            watcherRemove.Start();
        }

        private void StopDeviceWatcher()
        {
            watcherAdd.Stop();
            watcherRemove.Stop();
            _watcherStarted = false;
        }

        #region " Event handlers "

        private async void OnDeviceAdded(object sender, EventArrivedEventArgs e)
        {
            // Needs device information cached by an earlier successful search, so nothing reopens
            // before a first connect has found the device.
            if (_deviceInformation != null)
            {
                if (!IsDeviceConnected && _isEnabledAutoReconnect)
                {
                    // Any device arrival on the system triggers this search; the reopen runs only
                    // when a device matching the selector is present.
                    DeviceInformationCollection Devices = await DeviceInformation.FindAllAsync(
                        HidDevice.GetDeviceSelector(DeviceInfo.UsagePage, DeviceInfo.UsageId, DeviceInfo.Vid, DeviceInfo.Pid));

                    if (Devices.Any())
                    {
                        // Reopens by the cached id, not by the entry just found; a false result
                        // turns auto reconnect off.
                        _isEnabledAutoReconnect = await OpenDeviceAsync();
                    }
                }
            }
        }

        private async void OnDeviceRemoved(object sender, EventArrivedEventArgs e)
        {
            // Any device removal triggers this search, and the handle is disposed only when no
            // matching device remains.
            if (IsDeviceConnected)
            {
                DeviceInformationCollection Devices = await DeviceInformation.FindAllAsync(
                    HidDevice.GetDeviceSelector(DeviceInfo.UsagePage, DeviceInfo.UsageId, DeviceInfo.Vid, DeviceInfo.Pid));

                if (!Devices.Any())
                {
                    CloseCurrentlyConnectedDevice();
                }
            }
        }

        //Framework call, not used.
        private async void OnDeviceAccessChanged(
            DeviceAccessInformation sender,
            DeviceAccessChangedEventArgs eventArgs)
        {
            // Denied access disposes the handle, while Allowed reopens with the cached information
            // under the same auto reconnect rule as OnDeviceAdded.
            if ((eventArgs.Status == DeviceAccessStatus.DeniedBySystem) ||
                (eventArgs.Status == DeviceAccessStatus.DeniedByUser))
            {
                CloseCurrentlyConnectedDevice();
            }
            else if (eventArgs.Status == DeviceAccessStatus.Allowed)
            {
                if (_deviceInformation != null && _isEnabledAutoReconnect)
                {
                    _isEnabledAutoReconnect = await OpenDeviceAsync();
                }
            }
        }
        #endregion
    }
}
