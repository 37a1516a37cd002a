/*
 * Tests the middleware's helper types and static Utils functions: MAC addresses, attributes on
 * ConfigParam and StatusCode, and numeric and hex conversions. It also covers track data
 * conversion, encrypted file I/O, texture upload bookkeeping, TouchDIVER actuation round trips,
 * and equality of debug and status objects. Only the encryption test touches the file system, in a
 * fresh temporary directory it deletes at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using QUATELIN;
using Xunit;

namespace QuatelinMiddleware.Tests
{
    public class UtilityTests
    {
        /// <summary>
        /// Input may mix case and omit colons, and output is upper-case with colons. Equal
        /// addresses hash alike, since the HashSet keeps one entry. Three bytes, a non-hex pair or
        /// a five-byte array each throw InvalidMacAddressFormat.
        /// </summary>
        [Fact]
        public void MacAddressesParseFormatAndCompare()
        {
            MacAddress fromString = new MacAddress("a1:B2:c3:D4:e5:F6");
            MacAddress fromBytes = new MacAddress(new byte[] { 0xA1, 0xB2, 0xC3, 0xD4, 0xE5, 0xF6 });

            Assert.Equal("A1:B2:C3:D4:E5:F6", fromString.ToString());
            Assert.Equal(fromBytes, fromString);
            Assert.NotEqual(new MacAddress("A1B2C3D4E5F7"), fromString);
            Assert.Single(new HashSet<MacAddress> { fromString, fromBytes });
            Assert.Throws<InvalidMacAddressFormat>(() => new MacAddress("A1:B2:C3"));
            Assert.Throws<InvalidMacAddressFormat>(() => new MacAddress("A1:B2:C3:D4:E5:GG"));
            Assert.Throws<InvalidMacAddressFormat>(() => new MacAddress(new byte[5]));
        }

        /// <summary>
        /// Tags, the Propagate flag and descriptions are read from enum members. StatusCode.OK
        /// gives an empty description.
        /// </summary>
        [Fact]
        public void ConfigParamsAndStatusCodesCarryTheirAttributes()
        {
            Assert.Equal("FV", ConfigParam.FW_REVISION.GetTag());
            Assert.Equal("ISR", ConfigParam.IMU_SAMPLE_RATE.GetTag());

            QuateLinErrorAttribute error = StatusCode.BATTERY_TOO_LOW.ExtractErrorInformation();
            Assert.True(error.Propagate);
            Assert.Equal("Battery is too low, cannot start!", error.Description);
            Assert.Equal("", StatusCode.OK.ExtractErrorInformation().Description);
        }

        /// <summary>
        /// convert clamps: -1 gives 126, 2 gives 250, and 0.5 gives 126 + 0.5 × 124 = 188. The
        /// 16-bit helper takes the low byte first, so 0xFE 0xFF is -2. GetBitArray puts the lowest
        /// bit at index 0, and GetDecimalFromBit takes the high bit first. ParseFloat accepts a
        /// comma and falls back on bad text. LowPassFilter keeps state from zero across calls, with
        /// the third value 87.5 stored as 87.
        /// </summary>
        [Fact]
        public void ConversionsFollowTheirRules()
        {
            Assert.Equal(126, Utils.convert(-1f, 126, 250));
            Assert.Equal(188, Utils.convert(0.5f, 126, 250));
            Assert.Equal(250, Utils.convert(2f, 126, 250));
            Assert.Equal(-2, Utils.ToInt16bitlittleEnd(0xFE, 0xFF));
            Assert.Equal(258, Utils.ToInt16bitlittleEnd(0x02, 0x01));
            Assert.Equal(new[] { true, false, false, false, false, false, true, true }, Utils.GetBitArray(0b11000001));
            Assert.Equal(3, Utils.GetDecimalFromBit(1, 1));
            Assert.Equal(2, Utils.GetDecimalFromBit(1, 0));
            Assert.Equal(new byte[] { 0x0A, 0xFF }, Utils.StringToByteArray("0aff"));
            Assert.Equal("0aff", Utils.hexToString(new byte[] { 0x0A, 0xFF }));
            Assert.Equal("0A  FF  ", Utils.logHexPack(new byte[] { 0x0A, 0xFF }));
            Assert.Equal(1.5f, Utils.ParseFloat("1,5", 0f));
            Assert.Equal(9f, Utils.ParseFloat("x", 9f));
            // 127 of 255 as a percentage, to one decimal, is 49.8.
            Assert.Equal(49.8f, Utils.ConvertLocalClosureValue(127));
            // The message id is byte 1 and the config parameter id is byte 4.
            Assert.Equal(15, Utils.GetMessageID(new byte[] { 0, 15, 0, 0, 2 }));
            Assert.Equal(2, Utils.GetConfigParamID(new byte[] { 0, 15, 0, 0, 2 }));
            // sample rate 2 pi and cut-off 1 Hz: each output is half the input plus half the previous output
            Assert.Equal(new byte[] { 50, 75, 87 }, Enumerable.Range(0, 3).Select(i => Utils.LowPassFilter(100, 2 * Math.PI, 1)).ToArray());
        }

        /// <summary>
        /// The same two bytes give a different value per selection. ToFRange takes the first byte
        /// as is, and both raw selections share one conversion.
        /// </summary>
        [Fact]
        public void TrackDataSelectionPicksItsConversion()
        {
            byte[] data = { 3, 2 };

            Assert.Equal(25.09f, Utils.ConvertTrackDataSelection(data, TRACK_DATA_SELECTION.IMUTemperature));
            Assert.Equal(3f, Utils.ConvertTrackDataSelection(data, TRACK_DATA_SELECTION.ToFRange));
            Assert.Equal(23f, Utils.ConvertTrackDataSelection(data, TRACK_DATA_SELECTION.TemperatureSensorRaw));
            Assert.Equal(23f, Utils.ConvertTrackDataSelection(data, TRACK_DATA_SELECTION.FsarSensorRaw));
            Assert.Equal(34.71f, Utils.ConvertImuTemperature(new byte[] { 0, 255 }));
        }

        /// <summary>
        /// A write and a read with the same key and IV must round-trip, and the file text must
        /// differ from the plain text. The two keyless appends must read back, under the key and IV
        /// built below, as one joined string. DeleteDirectory must also remove a directory that
        /// holds a subdirectory.
        /// </summary>
        [Fact]
        public void EncryptedFilesAreWrittenAppendedAndRead()
        {
            string directory = Path.Combine(Path.GetTempPath(), "quatelin-" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(directory, "inner"));
            string file = Path.Combine(directory, "inner", "secret.bin");
            byte[] key = Enumerable.Range(1, 16).Select(b => (byte)b).ToArray();
            byte[] iv = Enumerable.Range(20, 16).Select(b => (byte)b).ToArray();

            Utils.Cypher.WriteStringToFile(file, "tactile data", key, iv);
            Assert.NotEqual("tactile data", File.ReadAllText(file));
            Assert.Equal("tactile data", Utils.Cypher.ReadStringFromFile(file, key, iv));

            File.Delete(file);
            string log = string.Concat(Enumerable.Repeat("0123456789", 4));
            Utils.Cypher.AppendStringToFile(file, log);
            Utils.Cypher.AppendStringToFile(file, "end of log");
            byte[] placeholderKey = Encoding.UTF8.GetBytes("KEY_PLACEHOLDER");
            byte[] placeholderIv = Encoding.UTF8.GetBytes("IV_PLACEHOLDER");
            // Array.Resize pads with zero bytes to the 16-byte size used above.
            Array.Resize(ref placeholderKey, 16);
            Array.Resize(ref placeholderIv, 16);
            Assert.Equal(log + "end of log", Utils.Cypher.ReadStringFromFile(file, placeholderKey, placeholderIv));

            Utils.FileManagment.DeleteDirectory(directory);
            Assert.False(Directory.Exists(directory));
        }

        /// <summary>
        /// With nothing recorded, FinishedWithErrors is already true. One success clears it and one
        /// failure sets it again. Only the success is counted, and the outcome text lists "b" on
        /// its own line.
        /// </summary>
        [Fact]
        public void TextureUploadInfoReportsFailedTextures()
        {
            TextureUploadInfo info = new TextureUploadInfo { CurrentLength = 1820 };
            Assert.True(info.FinishedWithErrors());
            Assert.Equal(2, info.EstimateSecondsToFinish());

            info.UploadSuccess["a"] = new TextureSuccess(true, "a");
            Assert.False(info.FinishedWithErrors());
            Assert.Equal("\n\nSuccessfully uploaded all texture files!", info.GetFinalOutcomeString());

            info.UploadSuccess["b"] = new TextureSuccess(false, "b");
            Assert.True(info.FinishedWithErrors());
            Assert.Equal(1, info.GetNumberOfUploadedTextures());
            Assert.Contains("b", info.GetFinalOutcomeString().Split(Environment.NewLine));
        }

        /// <summary>
        /// The thumb is bytes 8-15 and the palm's texture id is byte 31. Thumb force {1, 0, 0}
        /// gives 250 and 126, temperature 0.4 gives 50, and an unset texture gives 255. After both
        /// round trips byte 2 reads 100 instead of 0, while the string and binary forms still
        /// match. ResetActuation gives 255 force, 100, 125, 0, 125, and 255 for temperature and
        /// texture.
        /// </summary>
        [Fact]
        public void ActuationStateGoesToAndFromStringAndBytes()
        {
            TouchDIVER bracelet = new TouchDIVER(HAND_SIDE.RIGHT, DeviceID.First);
            bracelet.getDevice(ACTUATION_POINT.THUMB).force = new[] { 1f, 0f, 0f };
            bracelet.getDevice(ACTUATION_POINT.THUMB).temperature = 0.4f;
            bracelet.getDevice(ACTUATION_POINT.PALM).textureId = 9;

            byte[] bytes = bracelet.getBytes();
            Assert.Equal(new byte[] { 250, 126, 0, 125, 0, 125, 50, 255 }, bytes.Skip(8).Take(8));
            Assert.Equal(9, bytes[31]);

            TouchDIVER copy = new TouchDIVER(HAND_SIDE.LEFT, DeviceID.Second);
            copy.updateFromString(bracelet.dataToString());
            Assert.Equal(bracelet.dataToString(), copy.dataToString());
            byte[] thumbBytes = { 250, 126, 100, 125, 0, 125, 50, 255 };
            Assert.Equal(thumbBytes, copy.getBytes().Skip(8).Take(8));

            TouchDIVER fromBin = new TouchDIVER(HAND_SIDE.LEFT, DeviceID.Second);
            fromBin.updateFromBin(bracelet.dataToBin());
            Assert.Equal(bracelet.dataToBin(), fromBin.dataToBin());
            Assert.Equal(9, fromBin.getDevice(ACTUATION_POINT.PALM).textureId);
            Assert.Equal(thumbBytes, fromBin.getBytes().Skip(8).Take(8));

            bracelet.ResetActuation();
            Assert.Equal(new byte[] { 255, 255, 100, 125, 0, 125, 255, 255 }, bracelet.getBytes().Take(8));
        }

        /// <summary>
        /// Equality compares contents, so changing one finger's force makes two fresh objects
        /// differ. Lookup is by name: an unknown hand gives null, and "PALM" returns the palm
        /// object itself.
        /// </summary>
        [Fact]
        public void DebugInfoComparesHandsAndFindsFingers()
        {
            DebugInfoUI first = new DebugInfoUI();
            DebugInfoUI second = new DebugInfoUI();
            Assert.Equal(first, second);

            second.getHand("LeftHand").getFinger(ACTUATION_POINT.MIDDLE).force = new DebugInfoUI.DebugForce(1, 0, 0);
            Assert.NotEqual(first, second);
            Assert.Equal(HAND_SIDE.LEFT, second.getHand("LeftHand").getFinger("MIDDLE").side);
            Assert.Null(first.getHand("Foot"));
            Assert.Same(first.rightHand.palm, first.rightHand.getFinger("PALM"));
        }

        /// <summary>
        /// The flags are decoded from bits of the status bytes. Changing the original's battery
        /// level after Clone must leave the copy unequal.
        /// </summary>
        [Fact]
        public void DeviceStatusBitsAndStatusClonesAreTheirOwn()
        {
            ThimbleStatusResponse thimble = new ThimbleStatusResponse(new byte[] { 80, 0, 0b100 });
            Assert.True(thimble.ButtonPushed);
            Assert.False(thimble.TextureUploadSessionOn);

            StatusDevices status = new StatusDevices();
            StatusDevices copy = (StatusDevices)status.Clone();
            status.firstDevice.batteryLevel = 50;
            Assert.NotEqual(copy, status);
        }
    }
}
