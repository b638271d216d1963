/*
 * Runs the program in an ICA session against client drivers speaking protocol 4.0, 3.1 and 3.0.
 * The tests check which driver communication class the program picks and how connect, button and
 * motion events reach the SDK. They also check how mic sensitivity callbacks turn into commands
 * that the client logs. One test skips the program and feeds IcaDriverCommunicationV3 hand-built
 * replies through a RawClient. The last test breaks the client's channel and brings up a new
 * driver on the same port to exercise the reconnect.
 */
using System;
using System.Linq;
using AlmeLor;
using AlmeLor.ICAv3;
using AlmeLor.ICAv4;
using Xunit;

namespace ServerVD.Tests
{
    public class IcaTests
    {
        /// <summary>
        /// ProgramRun exports this session value as SERVERVD_SESSION_PROTOCOL.
        /// </summary>
        const string Ica = "1";

        [Fact]
        public void A4xClientConnectsTheV4DriverWithItsEventAndCommandChannels()
        {
            using (var client = new Client("4.0", "1:RM_4010P"))
            using (var run = new ProgramRun(session: Ica))
            {
                Assert.True(run.SdkSaid("NotifyConnectHidDevice id 1 usb 07b4:0297 type 7"));
                // FieldType reads the runtime type of the private driverCom field, so this shows
                // that a 4.0 client selects the V4 class.
                Assert.Equal(nameof(IcaDriverCommunicationV4), run.Program.FieldType("driverCom"));
                client.Driver.Command("press 1 Rec");
                Assert.True(run.SdkSaid("NotifyButtonEvent id 1 message 1532 push (1)"));
                client.Driver.Command("motion 1 pickup");
                Assert.True(run.SdkSaid("NotifyMotionEvent id 1 motion pick-up (2)"));
                // Callback returns the code followed by the arguments as they stand after the
                // call. For the Get call the third element therefore holds the sensitivity 3 that
                // was set just before.
                Assert.Equal(0u, run.Program.Callback("SetMicSensitivityCallback", 1u, 3u)[0]);
                Assert.Equal(new object[] {0u, 1u, 3u}, run.Program.Callback("GetMicSensitivityCallback", 1u, 0u));
                Assert.Contains("OLYCMD <- 00 07 04 00 01 00 03", client.Output);
            }
        }

        [Fact]
        public void A31ClientListsDevicesAndItsEventsTakeTheCachedIds()
        {
            using (var client = new Client("3.1", "1:DR_2200"))
            using (var run = new ProgramRun(session: Ica))
            {
                Assert.True(run.SdkSaid("NotifyConnectHidDevice id 1 usb 07b4:0254 type 4"));
                Assert.Equal(nameof(IcaDriverCommunicationV3), run.Program.FieldType("driverCom"));
                // The explicit 1234 and 0227 are passed through unchanged as the USB IDs in the
                // SDK announcement.
                client.Driver.Command("connect 3 DS_5000 1234 0227");
                Assert.True(run.SdkSaid("NotifyConnectHidDevice id 3 usb 1234:0227 type 3"));
                client.Driver.Command("press 3 Play");
                // The log uses the display name, with a hyphen in place of the enum's underscore.
                Assert.True(run.Logged("[3] DS-5000: Push button Play"));
                client.Driver.Command("disconnect 3");
                Assert.True(run.SdkSaid("NotifyDisconnectDevice id 3 = S_SUCCESS"));
                Assert.Contains("Device disconnected: DS-5000 (ID: 3)", run.Log);
            }
        }

        [Fact]
        public void A30ClientIsPolledForConnectsAndButtonsAndAnUnknownClassIsRejected()
        {
            using (var client = new Client("3.0", "1:DS_3400"))
            using (var run = new ProgramRun(session: Ica))
            {
                Assert.True(run.SdkSaid("NotifyConnectHidDevice id 1 usb 07b4:0234 type 3"));
                // Class 99 is unknown, so device 5 must never reach the SDK. This is checked last,
                // after later button events have already arrived there.
                client.Driver.Command("connect 5 99");
                client.Driver.Command("press 1 Play");
                Assert.True(run.SdkSaid("NotifyButtonEvent id 1 message 1529 push (1)"));
                client.Driver.Command("release 1 Play");
                Assert.True(run.SdkSaid("NotifyButtonEvent id 1 message 1529 release (2)"));
                Assert.DoesNotContain("id 5", run.Sdk);
            }
        }

        [Fact]
        public void A30ReplyWithAnotherSignatureIsDropped()
        {
            using (new RawClient(socket =>
            {
                // This is the first message after the channel has named itself. Send adds the
                // 4-byte length prefix.
                RawClient.Send(socket, BitConverter.GetBytes((ushort) 0x0300));
                // Each signature gets one reply. The driver drops the reply carrying the first
                // signature and accepts the one carrying the second.
                foreach (var signature in new ushort[] {4711, 18505})
                {
                    // Each reply waits for one 10-byte poll from the driver, as a real client
                    // answers polls.
                    socket.Receive(new byte[10]); // a poll
                    var reply = new byte[15];
                    BitConverter.GetBytes(signature).CopyTo(reply, 0);
                    // On a little-endian machine the value shifted by 24 lands alone in byte 5.
                    // Byte 6 carries device id 7, which the assertion expects.
                    BitConverter.GetBytes((uint) 15 << 24).CopyTo(reply, 2); // a DS_7000 connects
                    reply[6] = 7;
                    RawClient.Send(socket, reply);
                }
            }))
            {
                var driver = new IcaDriverCommunicationV3();
                // The first reply carries the other signature, so no event comes back.
                Assert.False(driver.ReadEventcode(out _));
                Assert.True(driver.ReadEventcode(out var connect));
                Assert.Equal((DeviceEventType.Connect, 7u), (connect.type, connect.deviceId));
            }
        }

        [Fact]
        public void TheWatchdogReconnectsA4xClientWithANewCommandChannel()
        {
            // The client is not in a using block, because the test disposes it mid-run to break
            // the channel.
            var client = new Client("4.0", "1:RM_4010P");
            using (var run = new ProgramRun(session: Ica))
            {
                Assert.True(run.SdkSaid("NotifyConnectHidDevice id 1"));
                // The new driver must listen on the same port the program used before.
                var port = client.Driver.Port;
                client.Dispose();
                Assert.True(run.Logged("Virtual channel communication has failed, attempting to restart."));
                Assert.True(run.SdkSaid("NotifyDisconnectDevice id 1 = S_SUCCESS"));
                Assert.Contains("NotifyDisconnectSession = S_SUCCESS", run.Sdk);
                // The new driver also offers a DR_2200, so the reconnect has to announce device 2
                // as well as device 1 again.
                var back = new ClientDriver.ClientDriver(new Version(4, 0), new[] {"1:RM_4010P", "2:DR_2200"}.Select(ClientDriver.Device.Parse));
                back.Start(port);
                // Two lines for device 1 show that it was announced both before and after the
                // reconnect.
                Assert.True(ProgramRun.WaitFor(() => run.Sdk.Split('\n').Count(l => l.Contains("NotifyConnectHidDevice id 1")) == 2));
                Assert.True(run.SdkSaid("NotifyConnectHidDevice id 2 usb 07b4:0254 type 4"));
                // Setting and reading sensitivity 2 shows that the new command channel carries the
                // callbacks.
                Assert.Equal(0u, run.Program.Callback("SetMicSensitivityCallback", 1u, 2u)[0]);
                Assert.Equal(new object[] {0u, 1u, 2u}, run.Program.Callback("GetMicSensitivityCallback", 1u, 0u));
                // This driver is not wrapped in a Client, so it has to be stopped by hand.
                back.Stop();
            }
        }
    }
}
