/*
 * Reads and prints the lightbar's firmware version, sends each effect named on the command line in
 * argument order, and then disconnects.
 */
using System;
using HidDeviceAccessLibrary;

namespace HidDeviceAccessExample
{
    /// <summary>
    /// The library's example: prints the lightbar's firmware version, sends each effect named on the
    /// command line, then disconnects.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            var device = HidDeviceAccess.GetHidDeviceAccessInstance;

            // Result blocks until the version arrives, so it prints before any effect is sent.
            var version = device.GetFwVerison().Result;
            Console.WriteLine($"Firmware version: {version.HighVer}.{version.LowVer}.{version.TestVer}.{version.CustomVer}");

            var effects = new EffectValue().EffectSettingDictionary;
            foreach (var name in args)
            {
                // An unknown name is reported and skipped, so the remaining arguments still run.
                if (effects.TryGetValue(name, out int effect))
                {
                    device.SendEffectToDevice(new SetEffectType { Effect = (uint)effect }).Wait();
                }
                else
                {
                    Console.WriteLine($"'{name}' is no effect; skipped.");
                }
            }

            device.DisconnectFromDevice();
        }
    }
}
