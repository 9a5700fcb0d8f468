/*
 * Drives a HID lightbar from Alexa state changes by mapping each new state to an effect number and
 * sending it with the current speed, brightness and direction. Setup runs on a background task: it
 * gets the device, resets the effect settings, opens a named-pipe WCF host around an NssService
 * and applies the saved enabled flag. State changes are ignored until that task finishes or while
 * the flag is off. NssService calls back into Disable and UpdateEffectSettings, so values tuned
 * over the pipe land in the fields that OnStateChangedAsync reads.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.Threading.Tasks;
using System.ComponentModel.Composition;
using Alexa.Extensions;
using Infrastructure.Models;
using Newtonsoft.Json;
using HidDeviceAccessLibrary;

namespace NssAlexaStateHandler
{
    /// <summary>
    /// Exported through MEF as IAlexaStateHandler, so a composing host gets it through the
    /// interface alone.
    /// </summary>
    [Export(typeof(IAlexaStateHandler))]
    public class AlexaStateHandler : IAlexaStateHandler
    {
        #region Effect Settings

        // Speed
        private const byte MIN_SPEED = 1;
        private const byte MAX_SPEED = 10;
        private const byte DEFAULT_SPEED = 5;
        /// <summary>
        /// Kept within MIN_SPEED..MAX_SPEED by UpdateEffectSettings and starts at DEFAULT_SPEED
        /// through SetDefaults.
        /// </summary>
        private byte _speed;

        // Brightness
        private const byte MIN_BRIGHTNESS = 1;
        private const byte MAX_BRIGHTNESS = 100;
        private const byte DEFAULT_BRIGHTNESS = 100;
        /// <summary>
        /// Kept within 1..100 by UpdateEffectSettings and starts at full brightness.
        /// </summary>
        private byte _brightness;

        // Direction
        private const byte LEFT = 1;
        private const byte RIGHT = 2;
        private const byte CENTER = 3;
        private const byte DEFAULT_DIRECTION = CENTER;
        /// <summary>
        /// Holds only LEFT, RIGHT or CENTER, because any other incoming value falls back to CENTER.
        /// </summary>
        private byte _direction;
        #endregion

        #region Effect Types
        /// <summary>
        /// Effect numbers sent in SetEffectType.Effect, and AlexaStateToSetting picks among them.
        /// </summary>
        public static uint BLANK = 1;
        public static uint ACTIVE_WAKING = 2;
        public static uint ACTIVE_DIRECTION = 3;
        public static uint ACTIVE_ENDING = 4;
        public static uint ACTIVE_THINKING = 5;
        public static uint ACTIVE_TALKING = 6;
        public static uint MICS_OFF_START = 7;
        public static uint MICS_OFF = 8;
        public static uint MICS_OFF_END = 9;
        public static uint ALERT = 10;
        public static uint ALERT_SHORT = 11;
        public static uint NOTIFICATION_INCOMING = 12;
        public static uint NOTIFICATION_UNHEARD = 13;
        public static uint DO_NOT_DISTURB = 14;
        public static uint BLUETOOTH_CONNECT = 15;
        public static uint BLUETOOTH_DISCONNECT = 16;
        public static uint ERROR = 17;
        #endregion

        // Configure
        private const bool DEFAULT_ENABLED = true;

        // WCF Data
        private ServiceHost _serviceHost;
        /// <summary>
        /// The same object is hosted as the WCF singleton, so an Enable changed over the pipe is
        /// the flag OnStateChangedAsync checks.
        /// </summary>
        private NssService _nssData;

        // Global
        private Boolean _initializationComplete = false;
        /// <summary>
        /// Set to true only as the last step of the background setup, and OnStateChangedAsync drops
        /// every state until then.
        /// </summary>
        public AlexaStateHandler()
        {
            Task.Run(() =>
            {
                _hidDevice = HidDeviceAccess.GetHidDeviceAccessInstance;
                _hidDevice.SetLogger(NssDebugLogger.AlexaLog);
                // Defaults are set before the host opens, so a TuneEffect arriving right after
                // Open overrides them rather than being overwritten.
                SetDefaults();
                OpenNssService();

                var path = ApplicationConstants.GetAlexaSettingsPath_External();
                // With an empty path the saved flag is skipped and Enable stays true, as
                // NssService constructs it.
                if(!string.IsNullOrEmpty(path))
                {
                    if(File.Exists(path))
                    {
                        // A file that can't be read leaves the feature on, as the service starts,
                        // until the next save writes it anew.
                        AlexaSettings settings = null;
                        try
                        {
                            settings = JsonConvert.DeserializeObject<AlexaSettings>(File.ReadAllText(path));
                        }
                        catch (Exception ex)
                        {
                            NssDebugLogger.AlexaLog(NssDebugLogger.ExceptionMessageFormatter(ex));
                        }
                        if(settings != null)
                        {
                            // EnableAlexa also writes the flag back to the file and, when false,
                            // clears the lightbar.
                            _nssData.EnableAlexa(settings.Enabled);
                        }
                    }
                    else
                    {
                        // With no file yet, EnableAlexa(true) creates one through its save, and
                        // the finalizer only writes a file that already exists.
                        _nssData.EnableAlexa(true);
                    }
                }

                _initializationComplete = true;
            }
            );
        }

        /// <summary>
        /// Runs on the finalizer thread: it saves the current flag, sends the default effect and
        /// then disconnects once that send completes, and swallows any error.
        /// </summary>
        ~AlexaStateHandler()
        {
            try
            {
                var path = ApplicationConstants.GetAlexaSettingsPath_External();
                if(!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    var settings = JsonConvert.SerializeObject(new AlexaSettings() { Enabled = _nssData.Enable });
                    File.WriteAllText(path, settings);
                }

                // stop anything that is currently displayed
                SetEffect().ContinueWith(x => _hidDevice.DisconnectFromDevice());
                if (_serviceHost != null) _serviceHost.Close();
            }
            catch
            {
                // do nothing just eat all errors
            }
        }

        /// <summary>
        /// A Disconnected state clears the display with SetEffect's default effect, and any other
        /// state sends its mapped effect. The send runs on a worker task whose exceptions are
        /// caught, so a failing device never faults the caller's await.
        /// </summary>
        public async Task OnStateChangedAsync(AlexaState newState)
        {
            if (!_initializationComplete || !_nssData.Enable) return;

            var setTask = Task.Run(() =>
            {
                if (newState == AlexaState.Disconnected)
                {
                    SetEffect().Wait();
                }
                else
                {
                    // Settings are read at send time, so a TuneEffect change shows only at the
                    // next state change.
                    var effect = new SetEffectType
                    {
                        Speed = _speed,
                        Light = _brightness,
                        Direction = _direction,
                        Effect = AlexaStateToSetting(newState)
                    };

                    SetEffect(effect).Wait();
                }
            });

            try
            {
                await setTask;
            }
            catch
            {
            }

        }

        /// <summary>
        /// For example, Processing maps to ACTIVE_TALKING (6) and Waking maps to ACTIVE_WAKING (2),
        /// while any state not listed gives BLANK (1).
        /// </summary>
        private uint AlexaStateToSetting(AlexaState alexaState)
        {
            switch (alexaState)
            {
                case AlexaState.Active:
                    return ACTIVE_DIRECTION;
                case AlexaState.Analyzing:
                    return ACTIVE_THINKING;
                case AlexaState.DoNotDisturb:
                    return DO_NOT_DISTURB;
                case AlexaState.Error:
                    return ERROR;
                case AlexaState.MicrophoneMuted:
                    return MICS_OFF;
                case AlexaState.Notification:
                    return NOTIFICATION_INCOMING;
                case AlexaState.NotificationUnheard:
                    return NOTIFICATION_UNHEARD;
                case AlexaState.Processing:
                    return ACTIVE_TALKING;
                case AlexaState.Waking:
                    return ACTIVE_WAKING;

                default:
                    return BLANK;
            }
        }

        private void OpenNssService()
        {
            _nssData = new NssService(Disable, UpdateEffectSettings);
            _serviceHost = new ServiceHost(_nssData, new Uri("net.pipe://localhost/NssAlexaStateHandler/service"));
            _serviceHost.AddServiceEndpoint(typeof(INssService), new NetNamedPipeBinding(), "NssAlexaService");
            // A host that can't open, such as when another process holds the pipe, leaves the
            // lightbar working without the settings service.
            try
            {
                _serviceHost.Open();
            }
            catch (Exception ex)
            {
                NssDebugLogger.AlexaLog(NssDebugLogger.ExceptionMessageFormatter(ex));
            }
        }

        private void SetDefaults()
        {
            _speed = DEFAULT_SPEED;
            _brightness = DEFAULT_BRIGHTNESS;
            _direction = DEFAULT_DIRECTION;
        }

        /// <summary>
        /// Callback NssService invokes when the feature is turned off; it sends the default effect
        /// without waiting for it.
        /// </summary>
        private void Disable()
        {
            SetEffect();
        }

        /// <summary>
        /// Clamps values that arrive over the pipe. For example, (0, 150, 7) gives speed 1,
        /// brightness 100 and direction CENTER.
        /// </summary>
        public void UpdateEffectSettings(byte Speed, byte Brightness, byte Direction)
        {
            // Range constrain the incoming values
            if (Speed < MIN_SPEED) _speed = MIN_SPEED;
            else if (Speed > MAX_SPEED) _speed = MAX_SPEED;
            else _speed = Speed;

            if (Brightness < MIN_BRIGHTNESS) _brightness = MIN_BRIGHTNESS;
            else if (Brightness > MAX_BRIGHTNESS) _brightness = MAX_BRIGHTNESS;
            else _brightness = Brightness;

            if (Direction == LEFT || Direction == RIGHT || Direction == CENTER)
            {
                _direction = Direction;
            }
            else
            {
                _direction = DEFAULT_DIRECTION;
            }
        }
        private HidDeviceAccess _hidDevice;
        /// <summary>
        /// A null effect becomes LedStatus 1 with the other fields left at their defaults. The
        /// device is fetched here if the background setup has not yet set _hidDevice.
        /// </summary>
        private async Task SetEffect(SetEffectType NewEffect = null)
        {
            if (NewEffect == null)
            {
                NewEffect = new SetEffectType
                {
                    LedStatus = 1,
                };
            }

            if (_hidDevice == null)
            {
                _hidDevice = HidDeviceAccess.GetHidDeviceAccessInstance;
                _hidDevice.SetLogger(NssDebugLogger.AlexaLog);
            }
            await _hidDevice.SendEffectToDevice(NewEffect);
        }
    }
}
