/*
 * Runs the program end to end against a scripted client driver and checks how recorder storage is
 * announced to the SDK and, in the first test, mapped and unmapped as network drives. Each test
 * creates its Client before its ProgramRun, so SERVERVD_CLIENT_PORT is already set when the
 * program starts. The tests then poll the SDK log and the program log for the expected lines.
 */
using System.IO;
using Xunit;

namespace ServerVD.Tests
{
    /// <summary>
    /// Needs MONO_IOMAP=all (as the README's test command sets): \\tsclient\Q reads /tsclient/Q.
    /// </summary>
    public class DriveTests
    {
        [Fact]
        public void RecorderSharesAreMappedFromZDownAnnouncedAndUnmapped()
        {
            // Both shares must exist as folders before the program starts. The finally block
            // removes them even when an assertion fails.
            Directory.CreateDirectory("/tsclient/Q/DSS_FLDA");
            Directory.CreateDirectory("/tsclient/R/DSS_FLDA");
            try
            {
                using (var client = new Client("4.0", "1:DS_7000"))
                using (var run = new ProgramRun(session: "2"))
                {
                    Assert.True(run.SdkSaid("NotifyConnectHidDevice id 1 usb 07b4:024f type 3"));
                    Assert.True(run.SdkSaid(@"NotifyConnectDvrDevice id 1 usb 07b4:024f path Z:\ = S_SUCCESS"));
                    client.Driver.Command("connect 2 RM_4015P");
                    // The second recorder gets Y:\ while Z:\ is held by the first. The log must
                    // also show a failed attempt to map Z:\.
                    Assert.True(run.SdkSaid(@"NotifyConnectDvrDevice id 2 usb 07b4:0298 path Y:\ = S_SUCCESS"));
                    Assert.Contains(@"Could not map to Z:\: error 85!", run.Log);
                    // Disconnecting device 2 unmaps only Y:\. Z:\ stays mapped until the program
                    // quits.
                    client.Driver.Command("disconnect 2");
                    Assert.True(run.Logged(@"Unmapping network drive Y:\ (\\tsclient\R)"));
                    run.Program.Quit();
                    Assert.True(run.Exited());
                    // The log is read once after the exit, because nothing more is expected after
                    // the thread ended.
                    Assert.Contains(@"Unmapping network drive Z:\ (\\tsclient\Q)", run.Log);
                }
            }
            finally
            {
                Directory.Delete("/tsclient/Q", true);
                Directory.Delete("/tsclient/R", true);
            }
        }

        [Fact]
        public void OverrideDrivePathIsAnnouncedAsItStands()
        {
            // The override path is announced verbatim in place of a drive letter.
            using (var client = new Client("4.0", "1:DS_3500"))
            using (var run = new ProgramRun("OverrideDrivePath=/media/recorder", session: "2"))
                Assert.True(run.SdkSaid("NotifyConnectDvrDevice id 1 usb 07b4:0259 path /media/recorder = S_SUCCESS"));
        }

        [Fact]
        public void StorageOnlyAnnouncesTheStoragePhonyAndItsDrive()
        {
            // No Client is created here: with StorageOnly the single device comes from
            // StoragePhony.
            using (var run = new ProgramRun("StorageOnly=true;StoragePhony=ds3500;OverrideDrivePath=/rec"))
            {
                Assert.True(run.SdkSaid("NotifyConnectHidDevice id 1 usb 07b4:0259 type 3 = S_SUCCESS"));
                Assert.True(run.SdkSaid("NotifyConnectDvrDevice id 1 usb 07b4:0259 path /rec = S_SUCCESS"));
            }
            // For ds9000 the product ID in the announcement is 0000.
            using (var run = new ProgramRun("StorageOnly=true;StoragePhony=ds9000;OverrideDrivePath=/rec"))
                Assert.True(run.SdkSaid("NotifyConnectDvrDevice id 1 usb 07b4:0000 path /rec = S_SUCCESS"));
        }
    }
}
