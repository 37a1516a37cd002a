/*
 * Checks the byte framing of QuatelinSdkProtocol packs in both directions. Built requests are
 * compared against an expected preamble, pack id and payload. Replies made by a local helper must
 * be read back by ProcessResponseDataProtocol and SplitResponses, and each error flag is triggered
 * by corrupting one field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QUATELIN;
using Xunit;

namespace QuatelinMiddleware.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// Static because the static MemberData property below builds its requests from this
        /// instance.
        /// </summary>
        private static readonly QuatelinSdkProtocol protocol = new QuatelinSdkProtocol();
        private static readonly byte[] mac = { 0xA1, 0xB2, 0xC3, 0xD4, 0xE5, 0xF6 };

        /// <summary>
        /// Each row holds a built request, its preamble, its pack id and its expected payload. The
        /// scan name "QuatelinTd" is cut to seven characters plus a 0 terminator. The crosstalk
        /// rates 258 and -1 become 0x02 0x01 and 0xFF 0xFF after parameter id 11. The texture
        /// length 300 is written as four little-endian bytes, 0x2C 0x01 0 0. Stopping with the
        /// second flag set sends 255 in place of the texture id.
        /// </summary>
        public static IEnumerable<object[]> Requests => new[]
        {
            new object[] { protocol.RequestBleScanEnable(true, "QuatelinTd"), PREAMBLE.DONGLE, 1, new byte[] { 1, (byte)'Q', (byte)'u', (byte)'a', (byte)'t', (byte)'e', (byte)'l', (byte)'i', 0 } },
            new object[] { protocol.RequestBleScanEnable(false), PREAMBLE.DONGLE, 1, new byte[] { 0 } },
            new object[] { protocol.RequestGetBleScanList(), PREAMBLE.DONGLE, 2, new byte[0] },
            new object[] { protocol.RequestGetConnectedDevice(), PREAMBLE.DONGLE, 4, new byte[0] },
            new object[] { protocol.RequestSelectDeviceToConnect(mac), PREAMBLE.DONGLE, 3, mac },
            new object[] { protocol.RequestReleaseDevice(RELEASE_DEVICE.SEL_ADDRESS, mac), PREAMBLE.DONGLE, 5, new byte[] { 0 }.Concat(mac).ToArray() },
            new object[] { protocol.RequestReleaseDevice(RELEASE_DEVICE.ALL), PREAMBLE.DONGLE, 5, new byte[] { 1 } },
            new object[] { protocol.RequestGetFirmwareRev(), PREAMBLE.DONGLE, 0, new byte[0] },
            new object[] { protocol.RequestGetDeviceStatus(), PREAMBLE.DEVICE, 1, new byte[0] },
            new object[] { protocol.RequestConfigParams(ConfigParam.SERIAL_NUMBER), PREAMBLE.DEVICE, 2, new byte[] { 6 } },
            new object[] { protocol.RequestSetParam(ConfigParam.SERIAL_NUMBER, protocol.SerialNumberParam("TD1")), PREAMBLE.DEVICE, 3, new byte[] { 6, (byte)'T', (byte)'D', (byte)'1', 0 } },
            new object[] { protocol.RequestSetParam(ConfigParam.CROSSTALK_COMPENSATION_RATE, protocol.CrosstalkCompensationsParam(new[] { 258, -1 })), PREAMBLE.DEVICE, 3, new byte[] { 11, 2, 1, 0xFF, 0xFF } },
            new object[] { protocol.RequestConnectConfirm(), PREAMBLE.DEVICE, 0, new byte[0] },
            new object[] { protocol.RequestPingDevice(mac), PREAMBLE.DEVICE, 4, mac },
            new object[] { protocol.RequestEnableRunning(true, false, TRACK_DATA_SELECTION.IMUTemperature, TRACKING_ALGO_MODE.REMOTE, HAND_SIDE.RIGHT, HAND_SIDE.LEFT), PREAMBLE.DEVICE, 14, new byte[] { 1, 0b10000001 } },
            new object[] { protocol.RequestEnableRunning(false, true, TRACK_DATA_SELECTION.ToFRange, TRACKING_ALGO_MODE.LOCAL, HAND_SIDE.LEFT, HAND_SIDE.RIGHT), PREAMBLE.DEVICE, 14, new byte[] { 0, 0b01010010 } },
            new object[] { protocol.RequestEnableRunning(true, false, TRACK_DATA_SELECTION.FsarSensorRaw, TRACKING_ALGO_MODE.LOCAL, HAND_SIDE.LEFT, HAND_SIDE.LEFT), PREAMBLE.DEVICE, 14, new byte[] { 1, 0b00110000 } },
            new object[] { protocol.RequestActAndTrackData(ActuationCommons.nullActPacket), PREAMBLE.DEVICE, 15, ActuationCommons.nullActPacket },
            new object[] { protocol.RequestStartTextureUpload(300, 4, 1), PREAMBLE.DEVICE, 5, new byte[] { 4, 1, 0x2C, 0x01, 0, 0 } },
            new object[] { protocol.RequestStopTextureUpload(4, false), PREAMBLE.DEVICE, 7, new byte[] { 4 } },
            new object[] { protocol.RequestStopTextureUpload(4, true), PREAMBLE.DEVICE, 7, new byte[] { 255 } },
            new object[] { protocol.RequestCalibrateIMU(10), PREAMBLE.DEVICE, 8, new byte[] { 7, 10 } },
            new object[] { protocol.RequestEnableSlaveBle(true, false), PREAMBLE.DEVICE, 9, new byte[] { 0b010 } },
        };

        /// <summary>
        /// Byte 0 is the preamble and byte 1 is the pack id under the fixed bits 0xE0. Bytes 2 and
        /// 3 hold the payload length, low byte first, and the payload follows. The last byte is the
        /// bitwise NOT of the XOR of all earlier bytes. For the firmware request the frame is:
        /// preamble, 0xE0, 0, 0, checksum.
        /// </summary>
        [Theory]
        [MemberData(nameof(Requests))]
        public void RequestsCarryHeaderSizePayloadAndChecksum(byte[] pack, PREAMBLE preamble, int packId, byte[] payload)
        {
            Assert.Equal((byte)preamble, pack[0]);
            Assert.Equal(0xE0 | packId, pack[1]);
            Assert.Equal(payload.Length, pack[2] | pack[3] << 8);
            Assert.Equal(payload, pack.Skip(4).Take(pack.Length - 5));
            byte xor = 0;
            foreach (byte b in pack.Take(pack.Length - 1))
                xor ^= b;
            Assert.Equal((byte)~xor, pack[pack.Length - 1]);
        }

        /// <summary>
        /// 200 values give two blocks. The first starts with counter 1 and carries values 0 to 180.
        /// The second starts with 0 and carries the other 19, so the counter tells how many blocks
        /// still follow. Every block has pack id 6, which gives 0xE6.
        /// </summary>
        [Fact]
        public void TextureDataIsSplitInto181ByteBlocksCountingDown()
        {
            int[] values = Enumerable.Range(0, 200).Select(v => v % 256).ToArray();

            List<byte[]> packs = protocol.RequestTextureDataUploadList(values, 1, values.Length);

            Assert.Equal(2, packs.Count);
            Assert.Equal(new byte[] { 1 }.Concat(values.Take(181).Select(v => (byte)v)), packs[0].Skip(4).Take(182));
            Assert.Equal(new byte[] { 0 }.Concat(values.Skip(181).Select(v => (byte)v)), packs[1].Skip(4).Take(20));
            Assert.All(packs, pack => Assert.Equal(0xE6, pack[1]));
        }

        /// <summary>
        /// Builds a reply in the request layout: preamble 0, the given id byte, and a one-byte
        /// length with a zero high byte, so payloads must stay under 256 bytes. The last byte is
        /// filled by the protocol's own checksum routine.
        /// </summary>
        private static byte[] Response(byte idByte, params byte[] payload)
        {
            byte[] pack = new byte[] { 0, idByte, (byte)payload.Length, 0 }.Concat(payload).Concat(new byte[1]).ToArray();
            pack[pack.Length - 1] = protocol.ComputePackChecksum(pack, pack.Length - 2);
            return pack;
        }

        [Fact]
        public void AGoodResponseIsReadWithoutErrors()
        {
            QuateLinSDKResponse response = protocol.ProcessResponseDataProtocol(Response(3, 15, 50), 3);

            Assert.False(response.InternalError);
            Assert.Equal(STATUS_CODE.NO_ERROR, response.StatusCode);
            Assert.Equal(PREAMBLE.DEVICE, response.Preamble);
            Assert.Equal(new byte[] { 15, 50 }, response.DataPack);
            Assert.Equal(3, new QuateLinSDKResponse(Response(3, 15)).RawPackId);
        }

        [Fact]
        public void BadResponsesAreFlagged()
        {
            byte[] badChecksum = Response(3, 15);
            badChecksum[badChecksum.Length - 1] ^= 1;
            QuateLinSDKResponse checksum = protocol.ProcessResponseDataProtocol(badChecksum, 3);
            Assert.True(checksum.InvalidChecksum && checksum.InternalError);

            QuateLinSDKResponse otherPack = protocol.ProcessResponseDataProtocol(Response(2, 15), 3);
            Assert.True(otherPack.InvalidPackIdIntegrity && otherPack.InternalError);

            byte[] shortPack = Response(3, 15, 50);
            shortPack[2] = 5;
            QuateLinSDKResponse size = protocol.ProcessResponseDataProtocol(shortPack, 3);
            Assert.True(size.InvalidPayloadSize && size.InternalError);

            // 4 << 5 | 14 = 142 puts pack id 14 in the low five bits and status code 4 in the
            // upper three. A matching id with a non-zero status still sets InternalError.
            QuateLinSDKResponse status = protocol.ProcessResponseDataProtocol(Response(4 << 5 | 14), 14);
            Assert.Equal(STATUS_CODE.REQUEST_INVALID_STATE, status.StatusCode);
            Assert.True(status.InternalError);

            // Two bytes cannot hold a header and a checksum, so the pack must be flagged rather
            // than read.
            Assert.True(protocol.ProcessResponseDataProtocol(new byte[] { 0, 3 }, 3).InternalError);
        }

        [Fact]
        public void ConcatenatedResponsesAreSplit()
        {
            byte[] first = Response(1, 100, 0, 0, 100, 0, 0, 100, 0, 0);
            byte[] second = Response(14);

            // Each frame's size field lets the splitter cut the joined buffer back into the exact
            // two frames, one with a nine-byte payload and one empty.
            List<byte[]> responses = protocol.SplitResponses(first.Concat(second).ToArray());

            Assert.Equal(new[] { first, second }, responses);
        }
    }
}
