/*
 * Drives the plug-in end to end: each test starts the host example in its own process, sends
 * states on its input, and checks the printed reports and the settings file. Some tests also call
 * the plug-in's service over the named pipe. In each report string, positions 2 to 5 and 7 carry
 * LED status, effect, speed, light and direction, as the reports in HidDeviceAccessTests show.
 */
using System.IO;
using System.Linq;
using NssAlexaStateHandler;
using ServiceWire.NamedPipes;
using Xunit;

namespace Tests
{
    public class AlexaStateHandlerTests
    {
        /// <summary>
        /// LED status 2, effect 2, speed 5, light 0x64 = 100, direction 3.
        /// </summary>
        private const string Waking = "00 08 02 02 05 64 00 03 00";

        private static NpClient<INssService> Connect() =>
            new NpClient<INssService>(new NpEndPoint(AlexaHostProcess.PipeName, 5000));

        [Fact]
        public void Start_ThroughMef_SwitchesOnAndWritesSettingsFile()
        {
            using (var host = new AlexaHostProcess())
            {
                // With no saved file, composing the plug-in is enough to write the enabled choice.
                host.WaitUntil(() => host.Settings == AlexaHostProcess.Enabled);
            }
        }

        [Fact]
        public void States_ReachBarAsTheirEffects()
        {
            using (var host = new AlexaHostProcess())
            {
                host.WaitUntil(() => host.Settings == AlexaHostProcess.Enabled);
                host.Send("Waking");
                host.Send("Processing");
                host.Send("Disconnected");
                host.Sync();

                // The first three printed lines must be exactly these, so nothing reached the bar
                // before Waking. Processing carries effect 6, and Disconnected gives the blank
                // report.
                Assert.Equal(
                    new[] { Waking, "00 08 02 06 05 64 00 03 00", AlexaHostProcess.Blank },
                    host.Output.Take(3).Select(line => line.Replace("Lightbar received: ", "")));
            }
        }

        [Fact]
        public void SavedDisabledSetting_KeepsBarOffAfterRestart()
        {
            using (var host = new AlexaHostProcess("{\"Enabled\":false}"))
            {
                // With the choice off, the plug-in blanks the bar at start, and a later Waking
                // sends nothing.
                host.WaitUntil(() => host.Received(AlexaHostProcess.Blank));
                host.Send("Waking");
                host.Sync();

                Assert.False(host.Received(Waking));
            }

            // A file that can't be read leaves the feature on.
            using (var host = new AlexaHostProcess("not json"))
            {
                // Waking is sent again on each 50 ms poll until one copy reaches the bar.
                host.WaitUntil(() =>
                {
                    host.Send("Waking");
                    return host.Received(Waking);
                });
            }
        }

        [Fact]
        public void EnableAlexa_OverPipe_SwitchesOffAndOnAndSavesChoice()
        {
            using (var host = new AlexaHostProcess())
            {
                host.WaitUntil(() => host.Settings == AlexaHostProcess.Enabled);
                using (var client = Connect())
                {
                    client.Proxy.EnableAlexa(false);
                    // The file is expected to be written already when the call returns, with no
                    // wait.
                    Assert.Equal("{\"Enabled\":false}", host.Settings);
                    host.Send("Waking");
                    host.Sync();
                    // Switching off sends the blank report, and the Waking after it reaches
                    // nothing.
                    Assert.True(host.Received(AlexaHostProcess.Blank));
                    Assert.False(host.Received(Waking));

                    client.Proxy.EnableAlexa(true);
                    Assert.Equal(AlexaHostProcess.Enabled, host.Settings);
                    host.Send("Waking");
                    host.WaitUntil(() => host.Received(Waking));
                }
            }
        }

        [Fact]
        public void GetLightbarSetting_OverPipe_AnswersRestoredChoice()
        {
            using (var host = new AlexaHostProcess("{\"Enabled\":false}"))
            {
                host.WaitUntil(() => host.Received(AlexaHostProcess.Blank));
                using (var client = Connect())
                {
                    Assert.False(client.Proxy.GetLightbarSetting());
                }
            }
        }

        [Fact]
        public void TuneEffect_OverPipe_ClampsValuesForNextEffect()
        {
            using (var host = new AlexaHostProcess())
            {
                host.WaitUntil(() => host.Settings == AlexaHostProcess.Enabled);
                using (var client = Connect())
                {
                    // The three arguments land in the speed, light and direction bytes: 0, 150 and
                    // 7 become 1, 100 (0x64) and 3.
                    client.Proxy.TuneEffect(0, 150, 7);
                    host.Send("Waking");
                    host.WaitUntil(() => host.Received("00 08 02 02 01 64 00 03 00"));

                    // 11, 0 and 2 become 10 (0x0A), 1 and 2, so speed stays within 1 to 10 and
                    // light stays at least 1.
                    client.Proxy.TuneEffect(11, 0, 2);
                    host.Send("Waking");
                    host.WaitUntil(() => host.Received("00 08 02 02 0A 01 00 02 00"));

                    // Values inside the ranges pass through unchanged: 7, 40 (0x28), 1.
                    client.Proxy.TuneEffect(7, 40, 1);
                    host.Send("Waking");
                    host.WaitUntil(() => host.Received("00 08 02 02 07 28 00 01 00"));
                }
            }
        }

        [Fact]
        public void Exit_FinalizerBlanksBarAndSavesChoiceOverFile()
        {
            using (var host = new AlexaHostProcess())
            {
                host.WaitUntil(() => host.Settings == AlexaHostProcess.Enabled);
                // The file is overwritten here, so exit has to write it again from the choice held
                // in memory.
                File.WriteAllText(host.SettingsPath, "{}");

                host.Exit();

                // The blank report is the last line printed, sent while the process exits.
                Assert.Equal("Lightbar received: " + AlexaHostProcess.Blank, host.Output.Last());
                Assert.Equal(AlexaHostProcess.Enabled, host.Settings);
            }
        }
    }
}
