/*
 * Defines the named-pipe contract for switching the lightbar feature on or off, reading that flag
 * and tuning effect settings. NssService holds the flag and forwards the real work to two
 * delegates from its owner, one that clears the LEDs and one that applies tuning values.
 * EnableAlexa also saves the flag as JSON to the external settings path.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using System.ServiceModel;
using Infrastructure.Models;

namespace NssAlexaStateHandler
{
    [ServiceContract]
    public interface INssService
    {
        [OperationContract]
        void EnableAlexa(bool enable);

        [OperationContract]
        bool GetLightbarSetting();

        [OperationContract]
        void TuneEffect(byte Speed, byte Brightness, byte Direction);
    }

    /// <summary>
    /// In Single instance mode the object given to ServiceHost serves every call, so its Enable is
    /// shared with the owning handler.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class NssService : INssService
    {
        public delegate void DisableLeds();
        public delegate void TuneEffectDelegate(byte Speed, byte Brightness, byte Direction);

        public Boolean Enable { get; private set; }

        private readonly DisableLeds _disable;
        private readonly TuneEffectDelegate _tuneEffectDelegate;

        public NssService(DisableLeds disableDelegate, TuneEffectDelegate tuneEffectDelegate)
        {
            // Starts enabled, matching the handler's behaviour when no saved setting applies.
            Enable = true;
            _disable = disableDelegate;
            _tuneEffectDelegate = tuneEffectDelegate;
        }

        public void TuneEffect(byte Speed, byte Brightness, byte Direction)
        {
            _tuneEffectDelegate(Speed, Brightness, Direction);
        }

        /// <summary>
        /// The LEDs are cleared before saving, and a failed write is dropped, so the new flag still
        /// holds in memory until the process ends.
        /// </summary>
        public void EnableAlexa(bool enable)
        {
            Enable = enable;
            if (!Enable) _disable();
            try
            {
                var settings = JsonConvert.SerializeObject(new AlexaSettings() { Enabled = Enable });
                File.WriteAllText(ApplicationConstants.GetAlexaSettingsPath_External(), settings);
            }
            catch
            {
                // unable to save the setting.
            }
        }

        public bool GetLightbarSetting()
        {
            return Enable;
        }
    }
}
