/*
 * xUnit tests that run the program in an RDP session against a simulated remote client and check
 * what it writes to its SDK trace and its log. Most tests build a Client with a protocol version
 * and "id:model" device specs, then start a ProgramRun, so the channel already exists when the
 * program starts. The retry test reverses that order. Assertions poll the trace text through
 * SdkSaid, Logged and WaitFor, and read the program's state through FieldType and Callback.
 */
using System;
using System.Linq;
using System.Text;
using AlmeLor.RDPv3;
using AlmeLor.RDPv4;
using Xunit;

namespace ServerVD.Tests
{
    public class RdpTests
    {
        /// <summary>
        /// Session value passed to every ProgramRun in this class.
        /// </summary>
        const string Rdp = "2";
        /// <summary>
        /// Expected status values for an unsupported property and for an unknown device id,
        /// compared against the first element that Callback returns.
        /// </summary>
        const uint E_OA_UNSUPPORTED_PROPERTY = 0x800C0014, E_OA_DEVICE_COMMUNICATION_ERROR = 0x800C0100;

        [Fact]
        public void A4xClientConnectsTheV4DriverAndItsDevicesAreAnnounced()
        {
            using (var client = new Client("4.0", "1:RM_4010P", "2:RS_31"))
            using (var run = new ProgramRun(session: Rdp))
            {
                // The RS_31 under id 2 is announced as type 5 and the RM_4010P under id 1 as type
                // 7, so the two device kinds are told apart.
                Assert.True(run.SdkSaid("id 2 usb 07b4:025f type 5 = S_SUCCESS"));
                Assert.Contains("NotifyConnectHidDevice id 1 usb 07b4:0297 type 7 = S_SUCCESS", run.Sdk);
                Assert.Contains("Channel established. Client Version: 4.0.", run.Log);
                // A "4.0" client must leave the driverCom field holding the v4 driver, with no
                // attempt at v3 either.
                Assert.Equal(nameof(RdpDriverCommunicationV4), run.Program.FieldType("driverCom"));
                Assert.DoesNotContain("Attempting to create RDP v3.0", run.Log);
            }
        }

        [Fact]
        public void A3xClientConnectsTheV3DriverWhichRelaysButtons()
        {
            using (var client = new Client("3.1", "1:DR_2200"))
            using (var run = new ProgramRun(session: Rdp))
            {
                // A "3.1" client is expected to be served by the v3 driver instead.
                Assert.True(run.SdkSaid("NotifyConnectHidDevice id 1 usb 07b4:0254 type 4"));
                Assert.Equal(nameof(RdpDriverCommunicationV3), run.Program.FieldType("driverCom"));
                client.Driver.Command("press 1 Rec");
                Assert.True(run.SdkSaid("NotifyButtonEvent id 1 message 1532 push (1) = S_SUCCESS"));
                // Disposing the client inside the using block drops the channel while the program
                // still runs, which is what makes it log the failure.
                client.Dispose();
                Assert.True(run.Logged("Virtual channel communication has failed"));
            }
        }

        [Fact]
        public void WithAutomaticRetryTheProgramConnectsOnceTheClientAppears()
        {
            // The client exists here only to obtain a port; it is disposed before the program
            // starts, so the first connection attempt fails.
            var client = new Client("4.0", "1:RM_4010P");
            var port = client.Driver.Port;
            client.Dispose();
            using (var run = new ProgramRun("AutomaticRetry=true", session: Rdp))
            {
                Assert.True(run.Logged("could not connect to the virtual channel"));
                // A new driver with the same version and device is started on the saved port after
                // the failure is logged. With AutomaticRetry set, the program must then connect
                // and announce device 1.
                var appeared = new ClientDriver.ClientDriver(new Version(4, 0), new[] {ClientDriver.Device.Parse("1:RM_4010P")});
                appeared.Start(port);
                Assert.True(run.SdkSaid("NotifyConnectHidDevice id 1"));
                // This driver is not in a using block, so it has to be stopped explicitly.
                appeared.Stop();
            }
        }

        [Fact]
        public void ButtonsMotionAndDisconnectReachTheSdk()
        {
            using (var client = new Client("4.0", "1:RM_4010P"))
            using (var run = new ProgramRun(session: Rdp))
            {
                Assert.True(run.SdkSaid("NotifyConnectHidDevice id 1"));
                client.Driver.Command("press 1 Play");
                // A press yields push (1) and the matching release yields release (2), both for
                // message 1529.
                Assert.True(run.SdkSaid("NotifyButtonEvent id 1 message 1529 push (1) = S_SUCCESS"));
                client.Driver.Command("release 1 Play");
                Assert.True(run.SdkSaid("NotifyButtonEvent id 1 message 1529 release (2) = S_SUCCESS"));
                client.Driver.Command("motion 1 pickup");
                Assert.True(run.SdkSaid("NotifyMotionEvent id 1 motion pick-up (2) = S_SUCCESS"));
                client.Driver.Command("motion 1 dropdown");
                Assert.True(run.SdkSaid("NotifyMotionEvent id 1 motion drop-down (1) = S_SUCCESS"));
                client.Driver.Command("disconnect 1");
                Assert.True(run.SdkSaid("NotifyDisconnectDevice id 1 = S_SUCCESS"));
                // Disconnecting the only device is expected to close the client's olydrv channel.
                Assert.True(ProgramRun.WaitFor(() => client.Output.Contains("channel olydrv closed")));
                client.Driver.Command("connect 1");
                // Counting the trace lines shows the device was announced a second time after
                // "connect 1", not only once.
                Assert.True(ProgramRun.WaitFor(() => run.Sdk.Split('\n').Count(l => l.Contains("NotifyConnectHidDevice id 1")) == 2));
                client.Dispose();
                Assert.True(run.Logged("Virtual channel communication has failed"));
            }
        }

        [Fact]
        public void RemapFsButtonsTurnsFootSwitchButtonsOfAnRs31IntoPlaybackButtons()
        {
            using (var client = new Client("4.0", "2:RS_31"))
            using (var run = new ProgramRun("RemapFsButtons=true", session: Rdp))
            {
                Assert.True(run.SdkSaid("NotifyConnectHidDevice id 2"));
                client.Driver.Command("press 2 FsFf");
                Assert.True(run.SdkSaid("NotifyButtonEvent id 2 message 1530 push (1)"));
                client.Driver.Command("press 2 FsRew");
                // With remapping on, pressing FsRew yields both a push and a release of 1529.
                // Releasing it then yields a push and release of 1528.
                Assert.True(run.SdkSaid("NotifyButtonEvent id 2 message 1529 release (2)"));
                Assert.Contains("NotifyButtonEvent id 2 message 1529 push (1)", run.Sdk);
                client.Driver.Command("release 2 FsRew");
                Assert.True(run.SdkSaid("NotifyButtonEvent id 2 message 1528 release (2)"));
                Assert.Contains("NotifyButtonEvent id 2 message 1528 push (1)", run.Sdk);
                // No event with the unmapped message number may reach the SDK.
                Assert.DoesNotContain("message 1546", run.Sdk);
            }
        }

        [Fact]
        public void DeviceSettingsAreGotAndSetThroughTheProxy()
        {
            using (var client = new Client("4.0", "1:RM_4010P", "2:RS_31"))
            using (var run = new ProgramRun(session: Rdp))
            {
                Assert.True(run.SdkSaid("NotifyConnectHidDevice id 2"));
                var p = run.Program;
                // Callback returns the status followed by the arguments as they stand after the
                // call. A Get passed 0u returns the value the Set stored, here 2.
                Assert.Equal(new object[] {0u, 1u, 2u}, p.Callback("SetMicSensitivityCallback", 1u, 2u));
                Assert.Equal(new object[] {0u, 1u, 2u}, p.Callback("GetMicSensitivityCallback", 1u, 0u));
                Assert.Equal(0u, p.Callback("SetUserIDCallback", 1u, "DOC42")[0]);
                // The StringBuilder at index 2 receives the user id stored by the Set call.
                Assert.Equal("DOC42", p.Callback("GetUserIDCallback", 1u, new StringBuilder())[2].ToString());
                Assert.Equal(0u, p.Callback("SetLEDControlModeCallback", 1u, 1u)[0]);
                Assert.Equal(new object[] {0u, 1u, 1u}, p.Callback("GetLEDControlModeCallback", 1u, 0u));
                Assert.Equal(0u, p.Callback("SetControlLEDCallback", 1u, 3u, 2u)[0]);
                Assert.Equal(new object[] {0u, 1u, 3u, 2u}, p.Callback("GetControlLEDCallback", 1u, 3u, 0u));
                Assert.Equal(0u, p.Callback("SetControlFnLEDCallback", 1u, 5u)[0]);
                Assert.Equal(new object[] {0u, 1u, 5u}, p.Callback("GetControlFnLEDCallback", 1u, 0u));
                // Setting the function LED value 5 (binary 0101) leaves the device with one byte
                // per bit, lowest bit first: {1, 0, 1, 0}.
                Assert.Equal(new byte[] {1, 0, 1, 0}, client.Device(1).FunctionLeds);
                // Device 2 is an RS_31, which rejects the function LED property.
                Assert.Equal(E_OA_UNSUPPORTED_PROPERTY, p.Callback("GetControlFnLEDCallback", 2u, 0u)[0]);
                // Id 9 is not a connected device.
                Assert.Equal(E_OA_DEVICE_COMMUNICATION_ERROR, p.Callback("GetMicSensitivityCallback", 9u, 0u)[0]);
            }
        }

        [Fact]
        public void PretendDeviceSettingsTouchNoDeviceAndDeviceSettingsOffRegisterNoCallbacks()
        {
            using (var client = new Client("4.0", "1:RM_4010P"))
            {
                using (var run = new ProgramRun("PretendDeviceSettings=true", session: Rdp))
                {
                    Assert.True(run.SdkSaid("NotifyConnectHidDevice id 1"));
                    Assert.Equal(0u, run.Program.Callback("SetMicSensitivityCallback", 1u, 3u)[0]);
                    // Under PretendDeviceSettings the Set reports success but the device's MicSens
                    // stays 0.
                    Assert.Equal(0, client.Device(1).MicSens);
                }
                using (var run = new ProgramRun("DeviceSettings=false", session: Rdp))
                {
                    Assert.True(run.SdkSaid("NotifyConnectHidDevice id 1"));
                    // With DeviceSettings off, no registration shows up in the SDK trace.
                    Assert.DoesNotContain("registered", run.Sdk);
                }
            }
        }

        [Fact]
        public void AMessageSplitOverSeveralChunksIsReassembled()
        {
            // A 4000-byte payload of the values 0 through 255, repeated.
            var message = Enumerable.Range(0, 4000).Select(i => (byte) i).ToArray();
            using (new RawClient(socket =>
            {
                RawClient.Send(socket, new byte[0]); // accepted
                RawClient.Send(socket, message);
            }))
            {
                var channel = new VirtualChannelConnection("olydrv");
                // One read with a 5000 ms timeout must return the whole payload, with its length
                // in read.
                Assert.Equal(message, channel.ReadData(out var read, 5000));
                Assert.Equal(4000, read);
                // A second short read finds nothing left and returns null.
                Assert.Null(channel.ReadData(out _, 100));
            }
        }
    }
}
