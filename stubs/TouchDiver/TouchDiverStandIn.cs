// Stand-in for a TouchDIVER bracelet (a device: not rebuilt). It answers the packs the middleware and its
// host send, per the protocol the middleware reads: good-status response packs (byte 1 = the request's
// pack id) whose checksum it computes with QuatelinSdkProtocol.ComputePackChecksum. What it reports
// (firmware, IMU rate, battery, charger, thimbles, ToF readings, sensor errors) comes from its settings.
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace QUATELIN.StandIns
{
    public class TouchDiverSettings
    {
        public HAND_SIDE HandSide { get; set; } = HAND_SIDE.RIGHT;
        public string Firmware { get; set; } = "2.0";
        public int ImuSampleRate { get; set; } = 50;
        public int Battery { get; set; } = 100;
        public bool Charger { get; set; }
        // master, slave 1, slave 2
        public bool[] ThimblesConnected { get; set; } = { true, true, true };
        // the master thimble reports sensor id 3
        public bool WrongThimble { get; set; }
        // index, middle, pinky
        public int[] ToF { get; set; } = { 0, 0, 0 };
        public byte ErrorMask { get; set; }
        public bool Confirms { get; set; } = true;
    }

    public class TouchDiverStandIn
    {
        private const int SAMPLE_SIZE = 53;

        private readonly QuatelinSdkProtocol quatelinSdkProtocol = new QuatelinSdkProtocol();
        private readonly ConcurrentQueue<byte[]> answers = new ConcurrentQueue<byte[]>();
        private byte[] actuation = new byte[32];
        private byte sampleTimestamp = 0;

        public TouchDiverSettings Settings { get; }
        public bool Running { get; private set; }

        public TouchDiverStandIn(TouchDiverSettings settings)
        {
            Settings = settings;
        }

        public void Connect()
        {
            if (Settings.Confirms)
                Answer(MESSAGE.ConnectConfirm);
        }

        public bool TryTakeAnswer(out byte[] pack)
        {
            return answers.TryDequeue(out pack);
        }

        public void Receive(byte[] pack)
        {
            byte[] payload = new ArraySegment<byte>(pack, 4, pack.Length - 5).ToArray();

            switch ((RequestPackIdDevice)quatelinSdkProtocol.ReadPackIdFromByte(pack[(int)BytesIndexPositions.PACK_ID]))
            {
                case RequestPackIdDevice.CONFIG_PARAM:
                    if (payload[0] == (byte)ConfigParam.FW_REVISION)
                    {
                        byte[] version = Settings.Firmware.Split('.').Select(byte.Parse).ToArray();
                        Answer(MESSAGE.GetConfigParam, payload[0], version[0], version[1], version[0], version[1], version[0], version[1]);
                    }
                    else if (payload[0] == (byte)ConfigParam.IMU_SAMPLE_RATE)
                    {
                        byte rate = (byte)Settings.ImuSampleRate;
                        Answer(MESSAGE.GetConfigParam, payload[0], rate, rate, rate);
                    }
                    break;
                case RequestPackIdDevice.SET_PARAM_VALUE:
                    if (payload[0] == (byte)ConfigParam.IMU_SAMPLE_RATE)
                    {
                        Settings.ImuSampleRate = payload[1];
                        Answer(MESSAGE.SetConfigParam, payload[0]);
                    }
                    break;
                case RequestPackIdDevice.GET_DEVICE_STATUS:
                    Answer(MESSAGE.GetDeviceStatus, Enumerable.Range(0, 3).SelectMany(ThimbleStatus).ToArray());
                    break;
                case RequestPackIdDevice.ENABLE_RUNNING:
                    Running = payload[0] == 1;
                    Note("running " + (Running ? "on" : "off"));
                    Answer(MESSAGE.EnableRunning);
                    break;
                case RequestPackIdDevice.ACT_AND_TRACK_DATA:
                    if (!Running)
                        break;
                    if (!payload.SequenceEqual(actuation))
                    {
                        actuation = payload;
                        Note("actuation " + Utils.logHexPack(actuation));
                    }
                    Answer(MESSAGE.Tracking, TrackingPayload());
                    break;
            }
        }

        // battery, status byte 1, status byte 2, as ThimbleStatusResponse reads them
        private byte[] ThimbleStatus(int thimble)
        {
            int status = Settings.Charger ? 0b1 : 0;
            if (!Settings.ThimblesConnected[thimble])
                status |= 0b1000;
            if (Settings.WrongThimble && thimble == 0)
                status |= 0b11000000;
            return new byte[] { (byte)Settings.Battery, (byte)status, 0 };
        }

        // one sample: timestamp, then index, middle, pinky and wrist (accelerometer and gyroscope zero, ToF)
        private byte[] TrackingPayload()
        {
            byte[] payload = new byte[2 + SAMPLE_SIZE];
            payload[0] = 1;
            payload[1] = Settings.ErrorMask;
            payload[2] = sampleTimestamp++;
            for (int sensor = 0; sensor < Settings.ToF.Length; sensor++)
                payload[2 + 13 * (sensor + 1)] = (byte)Settings.ToF[sensor];
            return payload;
        }

        private void Answer(MESSAGE message, params byte[] payload)
        {
            byte[] pack = new byte[payload.Length + 5];
            pack[(int)BytesIndexPositions.PREAMBLE] = (byte)PREAMBLE.DEVICE;
            pack[(int)BytesIndexPositions.PACK_ID] = (byte)message;
            pack[(int)BytesIndexPositions.PACK_PAYLOAD_SIZE_0] = (byte)payload.Length;
            pack[(int)BytesIndexPositions.PACK_PAYLOAD_SIZE_1] = (byte)(payload.Length >> 8);
            payload.CopyTo(pack, 4);
            pack[pack.Length - 1] = quatelinSdkProtocol.ComputePackChecksum(pack, pack.Length - 2);
            answers.Enqueue(pack);
        }

        private void Note(string note)
        {
            Console.Error.WriteLine("TouchDIVER " + Settings.HandSide + ": " + note);
        }
    }
}
