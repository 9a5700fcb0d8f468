/*
 * Groups the constants and small data holders for one HID device: identifier and usage numbers,
 * buffer sizes, default effect settings, firmware version byte positions, and a table from effect
 * names to numbers. SetEffectType starts each of its five fields from DefaultValue. FwVersion
 * reads its four numbers from the byte positions that DefaultValue defines. EffectValue numbers
 * its names 1 to 17.
 */
using Windows.Devices.HumanInterfaceDevice;
using Windows.Foundation.Collections;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace HidDeviceAccessLibrary
{
    #region Definition

    /// <summary>
    /// Mutable holder whose setters store any uint without a range check.
    /// </summary>
    public class SetEffectType
    {
        #region member variables

        private uint _ledStatus = DefaultValue.ControlDefaultValue;
        private uint _effect = DefaultValue.EffectDefaultValue;
        /// <summary>
        /// Starts at SpeedFixValue (11), not SpeedDefaultValue (5); the ushort constants widen
        /// implicitly to uint.
        /// </summary>
        private uint _speed = DefaultValue.SpeedFixValue;
        private uint _light = DefaultValue.LightDefaultValue;
        private uint _direction = DefaultValue.DirectionDefaultValue;

        #endregion

        #region property

        public uint LedStatus
        {
            get => _ledStatus;
            set => _ledStatus = value;
        }

        public uint Effect
        {
            get => _effect;
            set => _effect = value;
        }

        public uint Speed
        {
            get => _speed;
            set => _speed = value;
        }

        public uint Light
        {
            get => _light;
            set => _light = value;
        }

        public uint Direction
        {
            get => _direction;
            set => _direction = value;
        }

        #endregion
    }

    public class FwVersion
    {
        #region member variables

        private readonly uint _highver;
        private readonly uint _lowver;
        private readonly uint _testver;
        private readonly uint _customver;

        #endregion

        #region property

        /// <summary>
        /// Copies bytes 2, 3, 4 and 5 of msg, so msg needs at least six bytes. A shorter array
        /// throws IndexOutOfRangeException, and null throws NullReferenceException. For example,
        /// the bytes {0, 0, 1, 4, 0, 2} give HighVer 1, LowVer 4, TestVer 0 and CustomVer 2.
        /// </summary>
        public FwVersion(byte[] msg)
        {
            _highver = msg[DefaultValue.HighVersionIndex];
            _lowver = msg[DefaultValue.LowVersionIndex];
            _testver = msg[DefaultValue.TestVersionIndex];
            _customver = msg[DefaultValue.CustomVersionIndex];
        }

        /// <summary>
        /// The fields are readonly, so these values are fixed once the constructor has run.
        /// </summary>
        public uint HighVer => _highver;

        public uint LowVer => _lowver;

        public uint TestVer => _testver;

        public uint CustomVer => _customver;

        #endregion
    }

    #region Setting Data

    public class DeviceInfo
    {
        public const ushort Vid = 0x48D;
        public const ushort Pid = 0x6007;
        /// <summary>
        /// Same UsagePage and UsageId as VersionInfo; EffectInfo shares this page but uses UsageId
        /// 0x22.
        /// </summary>
        public const ushort UsagePage = 0xFF03;
        public const ushort UsageId = 0x01;
    }

    public class DataWriterObjectSettings
    {
        public const ushort ReportIdIndex = 0x00;
        /// <summary>
        /// An 8-byte buffer spans indices 0 to 7, so the version indices 2 to 5 fall inside it.
        /// </summary>
        public const ushort WriteBufferSize = 0x08;
    }

    public class DataReadObjectSettings
    {
        public const ushort ReadBufferSize = 0x08;
    }

    public class VersionInfo
    {
        public const ushort UsagePage = 0xFF03;
        public const ushort UsageId = 0x01;
    }

    public class EffectInfo
    {
        public const ushort ReportId = 0x00;
        public const ushort UsagePage = 0xFF03;
        public const ushort UsageId = 0x22;
    }

    #endregion

    #region DefaultValue

    public class DefaultValue
    {
        public const ushort ControlDefaultValue = 0x02;
        /// <summary>
        /// Equals the "Blank" entry (1) in EffectValue.EffectSettingDictionary.
        /// </summary>
        public const ushort EffectDefaultValue = 0x01;
        public const ushort SpeedDefaultValue = 0x05;
        public const ushort SpeedFixValue = 11;
        public const ushort LightDefaultValue = 0x02;
        public const ushort DirectionDefaultValue = 0x03;
        public const ushort VersionDefaultValue = 0x00;

        public const ushort HighVersionIndex = 0x02;
        public const ushort LowVersionIndex = 0x03;
        public const ushort TestVersionIndex = 0x04;
        public const ushort CustomVersionIndex = 0x05;
        public const ushort ZeroPadding = 0x00;

        public const ushort SetEffectHeader = 0x08;
        public const ushort GetVersionHeader = 0x80;
    }
   
    #endregion

    #region EffectValue

    public class EffectValue
    {
        /// <summary>
        /// Each EffectValue instance builds its own dictionary. Keys match case-sensitively under
        /// the default comparer. Reading a missing name through the indexer throws
        /// KeyNotFoundException, while TryGetValue returns false instead.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, int> EffectSettingDictionary =
            new System.Collections.Generic.Dictionary<string, int>
            {
                {"Blank", 1},
                {"ActiveWaking", 2},
                {"ActiveDirection", 3},
                {"ActiveEnding", 4},
                {"ActiveThinking", 5},
                {"ActiveTalking", 6},
                {"MicsOffStart", 7},
                {"MicsOff", 8},
                {"MicsOffEnd", 9},
                {"Alert", 10},
                {"AlertShort", 11},
                {"NtfIncoming", 12},
                {"NtfUnheard", 13},
                {"DoNotDisturb", 14},
                {"BTConnect", 15},
                {"BTDisconnect", 16},
                {"Error", 17}
            };
    }

    #endregion
    #endregion

}
