/*
 * Stands in for a device driver without any hardware. Each ReadEventcode call returns either an
 * empty None event or the next of two scripted DS_7000 FuncA events, press then release. After
 * each scripted event it returns None for a random 20 to 39 further calls. It asks to be polled,
 * and it rejects device enumeration and proxies by throwing NotSupportedException.
 */
using System;
using System.Collections.Generic;

namespace AlmeLor.Dummy {
    public class DummyDriverCommunication : IDriverCommunication {

        /// <summary>
        /// state counts the scripted events handed out and picks the next one cyclically. silence
        /// counts the None events still owed before the next scripted one.
        /// </summary>
        int state = 0;
        int silence = 0;

        private static DeviceEvent silenceDescr = new DeviceEvent() {
            type = DeviceEventType.None,
        };

        /// <summary>
        /// Value 1 and then 0 make the events alternate as a press and a release of the same
        /// button.
        /// </summary>
        private static DeviceEvent[] dummyEvents = new DeviceEvent[] {
            new DeviceEvent() {
                type = DeviceEventType.ButtonEvent,
                deviceClass = Device.DeviceClass.DS_7000,
                buttonEventCode = Button.Button.FuncA,
                buttonEventValue = 1,
            },
            new DeviceEvent() {
                type = DeviceEventType.ButtonEvent,
                deviceClass = Device.DeviceClass.DS_7000,
                buttonEventCode = Button.Button.FuncA,
                buttonEventValue = 0,
            },
        };

        public RemoteMode? Mode {
            get { return null; }
        }

        public uint ClientMajorVersion {
            get { return 9; }
        }

        public uint ClientMinorVersion {
            get { return 9; }
        }

        public bool RequiresPolling {
            get { return true; }
        }

        Random rng = new Random();

        public DummyDriverCommunication(bool verbose = false) {
            if(verbose)
                Console.WriteLine("Dummy: Opening dummy channel. Success, of course.");
        }

        /// <summary>
        /// The timeout is ignored and the call always returns true. Silent calls hand back the
        /// single shared silenceDescr.
        /// </summary>
        public bool ReadEventcode(out DeviceEvent eventDescr, uint timeout) {
            if(silence > 0) {
                eventDescr = silenceDescr;
                silence--;
            }
            else {
                // Trace: the first call has silence 0, so it returns dummyEvents[0] (press) and
                // sets silence to, say, 25. The next 25 calls return None, and then dummyEvents[1]
                // (release) follows.
                eventDescr = dummyEvents[state++ % dummyEvents.Length];
                // Random.Next excludes its upper bound, so the gap is 20 to 39 calls.
                silence = rng.Next(20, 40);
            }
            return true;
        }

        public List<DeviceData> GetConnectedDevices() {
            throw new NotSupportedException();
        }

        public bool CheckAlive() {
            return true;
        }

        public IDriverDeviceProxy CreateDeviceProxy(int _id) {
            throw new NotSupportedException();
        }
    }
}
