/*
 * Gathers static helpers for a device link: byte, hex and bit conversions, comma-or-dot float
 * parsing, sensor decoding chosen by a track data selection, packet field reads, and a one-pole
 * low-pass filter whose last output is one static value shared by every call. FileManagment
 * deletes directory trees, and Cypher writes, appends and reads Rijndael CBC/PKCS7 encrypted text
 * files. When appending, Cypher continues the cipher chain in place, so the whole file still
 * decrypts in one pass. TextureUploadInfo holds texture upload progress and per-texture outcomes
 * as TextureSuccess entries, and the remaining classes only hold constants for device names,
 * release modes and user messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace QUATELIN
{
    /// <summary>
    /// Stateless except for lowPassFilterData, which LowPassFilter reads and overwrites on every
    /// call.
    /// </summary>
    public class Utils
    {

        
        // convert a float value [0.-1.] into a byte
        public static byte convert(float v, float vMin, float vMax)
        {
            // Clamps v into 0..1 and then maps it linearly onto vMin..vMax, flooring the result;
            // for example v=0.5, vMin=0, vMax=255 gives 127.5, floored to 127. A result outside
            // 0..255 makes Convert.ToByte throw OverflowException.
            float value = (v < 0.0f) ? 0.0f : ((v > 1.0f) ? 1.0f : v);
            return Convert.ToByte(Math.Floor(vMin + (value * (vMax - vMin))));
        }


        public static string hexToString(byte[] bytes)
        {
            // Gives lowercase hex with no separators, two characters per byte, so {0xAB, 0x01}
            // becomes "ab01" and an empty array gives an empty string.
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLower();
        }

        public static string logHexPack(byte[] bytes)
        {

            string stringData = "";
            foreach (byte b in bytes)
            {
                // Each byte becomes two uppercase hex characters followed by two spaces, so {0x0A,
                // 0xFF} gives "0A  FF  " with trailing spaces.
                string stringPart = BitConverter.ToString(new byte[] { b }).ToUpper() + "  ";
                stringData += stringPart;
            }
            return stringData;
        }


        public static string GetMacAddressString(byte[] byteMacAddress)
        {
            StringBuilder macAddress = new StringBuilder(18);

            foreach (byte value in byteMacAddress)
            {
                if (macAddress.Length > 0)
                    macAddress.Append(":");

                // Builds lowercase pairs joined by colons, for example {0x00, 0x1A} gives "00:1a".
                // The initial capacity of 18 does not limit how many bytes are accepted.
                macAddress.Append(hexToString(new byte[] { value }));
            }
            return macAddress.ToString();

        }

        //https://stackoverflow.com/questions/9695076/create-bit-array-from-byte-and-convert-back-to-byte
        public static int GetDecimalFromBit(int bit_0, int bit_1)
        {

            // The two ints are joined as text and read as base 2, with bit_0 as the high bit: (1,
            // 0) gives "10", which is 2. Any argument other than 0 or 1 puts a non-binary digit in
            // the text and Convert.ToInt32 throws FormatException.
            string binary = Convert.ToString(bit_0) + Convert.ToString(bit_1);
            return Convert.ToInt32(binary, 2);

        }


        public static bool[] GetBitArray(byte b)
        {

            string hex = hexToString(new byte[] { b });
            // Goes through hex and then base-2 text padded to eight digits, so the string is
            // most-significant bit first; the reverse below makes index 0 the least significant
            // bit.
            string binary = Convert.ToString(Convert.ToInt32(hex, 16), 2).PadLeft(8, '0');

            char[] binaryArray = binary.ToCharArray();
            Array.Reverse(binaryArray, 0, binaryArray.Length);

            bool[] array = new bool[8];

            for (int i = 0; i < array.Length; i++)
            {
                // filling the array with each bit of byte b
                array[i] = Convert.ToBoolean(Convert.ToInt32(binaryArray[i].ToString()));
            }

            // For 0x05 the text "00000101" is reversed, giving array[0]=true, array[1]=false,
            // array[2]=true and the rest false.
            return array;

        }


        /// <summary>
        /// Inverse of hexToString: each pair of characters is parsed as one case-insensitive hex
        /// byte. An odd length makes the last Substring throw ArgumentOutOfRangeException, and a
        /// non-hex pair throws FormatException.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);

            return bytes;
        }

        public static string GetTimestampLog()
        {
            // Uses UTC and the invariant culture so the separators do not vary with locale; the
            // result has the form "[yyyy-MM-dd HH:mm:ss.fff] " with a trailing space.
            string timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            string timestampLog = "[" + timestamp + "] ";
            return timestampLog;
        }

        public static float ParseFloat(string floatString, float defaultValue)
        {

            // Turning commas into dots lets "3,5" parse as 3.5 under the invariant culture, but
            // "1,234.5" becomes "1.234.5", fails, and yields defaultValue. A null string throws
            // here, before parsing.
            floatString = floatString.Replace(',', '.');
            float result;
            bool success = float.TryParse(floatString, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out result);
            if (!success)
            {
                result = defaultValue;
            }
            return result;


        }

        public static string FloatToString(float floatValue)
        {

            // Formats with the current culture and then swaps any comma for a dot, so a
            // comma-decimal locale still yields "3.5".
            return floatValue.ToString().Replace(',', '.');
        }


        //https://stackoverflow.com/questions/21458770/bit-wise-calculation-for-temperature-in-c-sharp
        //two's complement
        public static int ToInt16bitlittleEnd(byte data_l, byte data_h)
        {
            // Joins the bytes into an unsigned 0..65535 value, and the add-modulo-subtract steps
            // reinterpret it as signed 16-bit. For example, l=0xFE, h=0xFF gives 65534, then
            // 98302, then 32766 after % 65536, then -2; values up to 32767 come back unchanged.
            int response = data_l + (data_h << 8);
            response += 32768;

            response %= 65536;

            response -= 32768;

            return response;
        }

        /// <summary>
        /// Picks the decoder by selection and returns 0.0 for any selection it does not handle;
        /// each decoder reads data by index and throws if the array is too short.
        /// </summary>
        public static float ConvertTrackDataSelection(byte[] data, TRACK_DATA_SELECTION type)
        {
            // check track data selection
            switch (type)
            {
                case TRACK_DATA_SELECTION.IMUTemperature:
                    {
                        return ConvertImuTemperature(data);
                    }

                case TRACK_DATA_SELECTION.ToFRange:
                    {
                        return ConvertToFRange(data);
                    }


                case TRACK_DATA_SELECTION.TemperatureSensorRaw:
                    {
                        return ConvertSensorTemperature(data);
                    }


                case TRACK_DATA_SELECTION.FsarSensorRaw:
                    {

                        return ConvertFSAR(data);

                    }

                default:
                    {
                        return 0.0f;

                    }

            }

        }

        public static float ConvertImuTemperature(byte[] data)
        {
            int bitL_int = data[0];
            int bitH_int = data[1];

            // The bytes are weighted as high*10 + low, not shifted by 8, then scaled by 1/256,
            // offset by 25 and rounded to two decimals. For {0, 1} the value is 10/256 + 25 =
            // 25.039, which rounds to 25.04.
            if (bitH_int <= 127)
            {
                return (float)Math.Round(((bitH_int * 10 + bitL_int) * (1f / 256) + 25), 2);
            }
            else
            {

                // High bytes above 127 take this branch, with 5 removed from the high byte and 13
                // from the low byte first; {13, 133} gives (128*10 + 0)/256 + 25 = 30.
                return (float)Math.Round((((bitH_int - 5) * 10 + (bitL_int - 13)) * (1f / 256) + 25), 2);
            }
        }

        public static float ConvertToFRange(byte[] data)
        {
            // Only the first byte is used, returned unchanged as 0..255.
            return data[0];
        }

        public static float ConvertSensorTemperature(byte[] data)
        {

            int bl_int = data[0];
            int bh_int = data[1];

            // Same high*10 + low weighting as the IMU path but unscaled, so {3, 2} gives 23.
            return (bh_int * 10 + bl_int);

        }

        public static float ConvertFSAR(byte[] data)
        {
            int bl_int = data[0];
            int bh_int = data[1];

            // Identical arithmetic to ConvertSensorTemperature: {3, 2} gives 23, and the array
            // must hold at least two bytes.
            return (bh_int * 10 + bl_int);

        }

        public static float ConvertLocalClosureValue(byte data)
        {
            // Maps a byte onto 0..100: 255 gives 100 and 128 gives 50.196, which rounds to 50.2
            // below.
            float value = (data * 100.0f) / 255.0f;

            return (float)Math.Round(value, 2);
        }


        public static byte GetMessageID(byte[] pack)
        {
            // The message id sits at the index held by BytesIndexPositions.PACK_ID; a packet
            // shorter than that index throws IndexOutOfRangeException.
            return pack[(int)BytesIndexPositions.PACK_ID];
        }

        public static byte GetConfigParamID(byte[] pack)
        {
            // Reads a fixed offset of 4, so the packet must hold at least five bytes.
            return pack[4];
        }




        // https://forum.arduino.cc/t/low-pass-filter-code/51476

        // previous output of LowPassFilter
        private static double lowPassFilterData = 0.0;

        /// <summary>
        /// One state value serves every caller, so calls for different signals or with different
        /// parameters feed the same history, and output ramps up from 0 after start.
        /// </summary>
        public static byte LowPassFilter(byte inputData, double sampleRate, double cutoffFreq)
        {
            double dt = (1.0 / (2.0 * Math.PI * cutoffFreq));
            double te = 1.0 / sampleRate;
            // dt is the RC time constant 1/(2*pi*fc) and te the sample period, giving smoothing
            // factor te/(RC+te). With sampleRate 100 and cutoff 10, RC is about 0.0159 and the
            // factor about 0.386, so input 200 from state 0 gives 77.2. A cutoff of 0 makes dt
            // infinite and the factor 0, so the output stays where it is.
            double filterConst = te / (dt + te);

            lowPassFilterData = filterConst * inputData + (1.0 - filterConst) * lowPassFilterData;

            // The stored state keeps its fraction; only the returned value is truncated toward
            // zero, 77.2 giving 77.
            return (byte)lowPassFilterData;
        }
        public static class FileManagment
        {

            /// <summary>
            /// Returns quietly if the directory is missing. Files are set to Normal first so
            /// read-only ones can be deleted, and subdirectories are emptied recursively so the
            /// final non-recursive Directory.Delete finds the directory empty.
            /// </summary>
            public static void DeleteDirectory(string target_dir)
            {
                if (!Directory.Exists(target_dir))
                    return;

                string[] files = Directory.GetFiles(target_dir);
                string[] dirs = Directory.GetDirectories(target_dir);

                foreach (string file in files)
                {

                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }

                foreach (string dir in dirs)
                {
                    DeleteDirectory(dir);
                }

                Directory.Delete(target_dir, false);
            }
        }


        // encryption methods
        // https://stackoverflow.com/questions/24833973/writing-encrypted-and-decrypted-content-to-a-file-stream

        public static class Cypher 
        {


            /// <summary>
            /// Creates or truncates the file and writes plainText encrypted in CBC with PKCS7
            /// padding; setting a key or IV of an invalid length for Rijndael throws
            /// CryptographicException.
            /// </summary>
            public static void WriteStringToFile(string fileName, string plainText, byte[] key, byte[] iv)
            {
                // Declare the Rijndael instance.
                using (Rijndael rijndael = Rijndael.Create())
                {

                    // Get the Key and IV.
                    rijndael.Key = key;
                    rijndael.IV = iv;
                    rijndael.Mode = System.Security.Cryptography.CipherMode.CBC;
                    rijndael.Padding = PaddingMode.PKCS7;

                    // Open the streams and write the data.
                    using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                    {
                        using (ICryptoTransform encryptor = rijndael.CreateEncryptor())
                        {

                            using (CryptoStream cs = new CryptoStream(fs, encryptor, CryptoStreamMode.Write))
                            {
                                // Disposing the writer, then the CryptoStream, flushes the text
                                // and writes the final padded block; the file is incomplete until
                                // these using blocks close.
                                using (StreamWriter sw = new StreamWriter(cs))
                                {
                                    //Write all data to the stream.
                                    sw.Write(plainText);
                                }
                            }
                        }
                    }
                }
            }

            public static void AppendStringToFile(string fileName, string plainText)
            {

                byte[] pvtKey = Encoding.UTF8.GetBytes("KEY_PLACEHOLDER");
                byte[] pvtIv = Encoding.UTF8.GetBytes("IV_PLACEHOLDER");


                // Declare the RijndaelManaged object we use for encryption and decryption.
                Array.Resize(ref pvtKey, 16);
                // Both byte arrays are forced to 16 bytes: shorter ones are padded with zero bytes
                // and longer ones truncated, giving a 128-bit key and an IV matching the 16-byte
                // block. Existing content must be whole blocks written by this method with the
                // same key and IV.
                Array.Resize(ref pvtIv, 16);


                using (Rijndael rijn = Rijndael.Create())
                {
                    rijn.Key = pvtKey;
                    rijn.Mode = System.Security.Cryptography.CipherMode.CBC;
                    rijn.Padding = PaddingMode.PKCS7;

                    using (FileStream fileStream = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                    {
                        byte[] decBuf = null;
                        int decBytesRead = 0;
                        long prevEncDataLength = fileStream.Length;

                        // To append in CBC mode, the last block is decrypted to recover its
                        // unpadded tail, then the tail and the new text are encrypted over that
                        // block, chained from the block before it. ReadStringFromFile with the
                        // resized key and IV can then decrypt the whole file.
                        if (prevEncDataLength != 0)
                        {
                            byte[] buf = new byte[pvtIv.Length];
                            if (prevEncDataLength >= pvtIv.Length * 2) // Move back twice the IV length to be able to use it as IV on every block after decrypting it
                            {
                                // With 48 bytes on file, this reads bytes 16..31 as the IV,
                                // because in CBC each ciphertext block is the IV of the next, and
                                // the read leaves the position at 32.
                                fileStream.Position = prevEncDataLength - (pvtIv.Length * 2);
                                fileStream.Read(buf, 0, buf.Length);
                                rijn.IV = buf;
                            }
                            else // Move back whole cipher data, i.e. public IV
                            {
                                fileStream.Position = prevEncDataLength - pvtIv.Length;
                                // With a single block there is no earlier ciphertext block, so the
                                // fixed IV used when the file was first written chains into it.
                                rijn.IV = pvtIv;
                            }

                            fileStream.Read(buf, 0, buf.Length);
                            // Rewinds to the start of the last block so the encryptor below
                            // overwrites it instead of writing after the old padding.
                            fileStream.Position = prevEncDataLength - pvtIv.Length; // Move back last IV position, i.e. current position minus pvtIV
                            using (MemoryStream encMemStream = new MemoryStream(buf))
                            {
                                using (ICryptoTransform decryptor = rijn.CreateDecryptor())
                                {
                                    using (CryptoStream encCryptoStream = new CryptoStream(encMemStream, decryptor, CryptoStreamMode.Read))
                                    {
                                        decBuf = new byte[pvtIv.Length];
                                        // Padding removal leaves only the real bytes of the last
                                        // block, 0..15 of them; a block that held only padding
                                        // gives 0.
                                        decBytesRead = encCryptoStream.Read(decBuf, 0, decBuf.Length);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // An empty file starts a new chain from the fixed IV at position 0.
                            rijn.IV = pvtIv;
                        }

                        using (ICryptoTransform encryptor = rijn.CreateEncryptor())
                        {
                            using (CryptoStream cryptoStream = new CryptoStream(fileStream, encryptor, CryptoStreamMode.Write))
                            {
                                using (StreamWriter sw = new StreamWriter(cryptoStream))
                                {
                                    // if there was data decrypt last block
                                    // else it's first time writing data
                                    if (decBytesRead != 0)
                                    {
                                        // These bytes go straight into the CryptoStream while the
                                        // StreamWriter still holds plainText in its buffer, so the
                                        // recovered tail is encrypted ahead of the new text.
                                        cryptoStream.Write(decBuf, 0, decBytesRead);
                                    }
                                    sw.Write(plainText);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// FileMode.Open throws FileNotFoundException if the file is missing; the whole file is
            /// decrypted and read to the end, so key and iv must be the ones used to write it.
            /// </summary>
            static public string ReadStringFromFile(string fileName, byte[] key, byte[] iv)
            {
                string plainText;
                // Declare the Rijndael instance.
                using (Rijndael rijn = Rijndael.Create())
                {

                    // Get the Key and IV.
                    rijn.Key = key;
                    rijn.IV = iv;
                    rijn.Mode = System.Security.Cryptography.CipherMode.CBC;
                    rijn.Padding = PaddingMode.PKCS7;

                    // Open the streams and read the data.
                    using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                    {
                        using (ICryptoTransform decryptor = rijn.CreateDecryptor())
                        {

                            using (CryptoStream cs = new CryptoStream(fs, decryptor, CryptoStreamMode.Read))
                            {
                                using (StreamReader sw = new StreamReader(cs))
                                {
                                    //Read all data from the stream.
                                    plainText = sw.ReadToEnd();
                                }
                            }
                        }
                    }
                }
                return plainText;
            }
        
        
        }




    }


    /// <summary>
    /// Mutable progress state for one upload run, with outcomes keyed by string in UploadSuccess.
    /// </summary>
    public class TextureUploadInfo
    {
        public Dictionary<string, TextureSuccess> UploadSuccess = new Dictionary<string, TextureSuccess>();
        public string CurrentName = "";
        public int CurrentLength = 0;
        public int CurrentId = 0;
        public int TotalNumberOfTextures = 0;

        public float alreadyUploadedPerc = 0;

        public bool IsUploading = false;

        public int EstimateSecondsToFinish()
        {
            // CurrentLength is integer-divided by 182 before scaling by 0.2, so 1000 gives 5 * 0.2
            // = 1 second and any length under 182 gives 0.
            return (int)((CurrentLength / 182) * 0.2);
        }

        public bool FinishedWithErrors()
        {
            // With no recorded outcomes the run counts as failed.
            if (UploadSuccess.Count == 0) return true;

            foreach (var item in UploadSuccess)
            {
                if (!item.Value.Success) return true;
            }

            return false;
        }

        public string GetFinalOutcomeString()
        {

            if (FinishedWithErrors())
            {
                StringBuilder stringBuilder = new StringBuilder();
                int count = 0;

                stringBuilder.AppendLine("\nFinished with errors, couldn't upload following textures: ");

                foreach (var item in UploadSuccess)
                {
                    if (!item.Value.Success)
                    {
                        // Lists at most two failing names: the first two failures are printed,
                        // raising count to 2, and a third prints "and others..." and stops.
                        if (count > 1)
                        {
                            stringBuilder.AppendLine("and others...");
                            break;
                        }

                        // Prints the Name stored in the TextureSuccess, not the dictionary key.
                        stringBuilder.AppendLine(item.Value.Name);
                        count++;
                    }
                }


                return stringBuilder.ToString();
            }
            else
                return "\n\nSuccessfully uploaded all texture files!";
        }

        /// <summary>
        /// Counts only entries marked successful, so failed entries are not included.
        /// </summary>
        public int GetNumberOfUploadedTextures()
        {
            int count = 0;


            foreach (var texture in UploadSuccess)
            {
                if (texture.Value.Success) count++;
            }

            return count;
        }
    }
    /// <summary>
    /// Outcome for one texture: whether it succeeded and the name used in the failure report.
    /// </summary>
    public class TextureSuccess
    {
        public bool Success;
        public string Name;
        public TextureSuccess(bool Success, string Name)
        {
            this.Success = Success;
            this.Name = Name;
        }
    }
    /// <summary>
    /// String constants for two device kinds.
    /// </summary>
    public class DEVICE_TYPE
    {
        public const string TOUCH_DIVER = "QuatelinTd";
        public const string TOUCH_KEY = "QuatelinTk";
    }

    /// <summary>
    /// Byte values 0x01 for ALL and 0x00 for SEL_ADDRESS.
    /// </summary>
    public class RELEASE_DEVICE
    {
        public const byte ALL = 0x01;
        public const byte SEL_ADDRESS = 0x00;
    }

    
    /// <summary>
    /// Fixed English user messages, kept as compile-time constants.
    /// </summary>
    public class LocalizedStrings
    {
            public const string DISCONNECT_DEVICE = "Please disconnect one device before starting!";

            public const string BATTERY_LEVEL = "Battery level:";

            public const string BATTERY_TOO_LOW = "Battery is too low, cannot start!";

            public const string CONNECT_TO_CHARGE = "Plug in the charger to continue or press Stop button...";
            
            public const string PROCEDURE_CANCELLED = "Texture Upload procedure stopped!";
            
            public const string WAITING_RESPONSE = "Waiting...";
            
            public const string OVERWRITING_WARNING = "You are trying to overwrite some textures, continue?";
            
            public const string QUATELIN_TACTILE_LIB_OVERWRITE_ERROR = "You are trying to overwrite Quatelin tactile library!\nPlease check your textures IDs!";
            
            public const string DEVICE_DISCONNECTED_ERROR =  "Device disconnected!";

            public const string DEVICE_DONGLE_PORT_ERROR = "Dongle Port is closed! \nBe sure QUATELIN Dongle is properly plugged in!";
            
            public const string READING_FILES_ERROR = "Error reading files! \nCheck your texture files!";
            
            public const string CONNECT_TO_CHARGE_START = "Please, plug in the charger to start uploading textures!";
            
            public const string BATTERY_A_BIT_LOW = "Battery is a bit low, do you want to start anyway?";

            public const string CONNECT_AT_LEAST_ONE_THIMBLE = "Unable to start, connect at least one thimble and retry!";

            public const string THIMBLES_WRONG = "Unable to start, connect the right thimbles matched to the bracelet and retry!";

            public const string WRONG_PORT_MESSAGE = "Please connect QUATELIN Dongle";

            public const string RIGHT_PORT_MESSAGE = "QUATELIN Dongle connected!";

            public const string RUNNING_DEVICE_CHARGING = "Can't start while the devices are connected to the power supply";

            public const string RUNNNING_GENERIC_ERROR = "Can't start generic error: Stopping";

            public const string RUNNNING_ALGO_ERROR = "Please be sure client is connected!";

            public const string WRONG_CALIBRATION = "Wrong calibration, is recommended to Stop the Middleware\u00A0and press Start again. The calibration phase will automatically be enabled in the next Run section";

            public const string DONGLE_ERROR = "Reopening port...";

            public const string SET_IMU_SAMPLE_RATE_ERROR = "Error while setting IMU Sample Rate! DEVICE DISCONNECTED";

            /// <summary>
            /// Display labels whose names match the four selections decoded by
            /// ConvertTrackDataSelection.
            /// </summary>
            public const string trackSelectionMode0 = "ImuTemperature";
            public const string trackSelectionMode1 = "TOFRange(mm)";
            public const string trackSelectionMode2 = "TemperatureSensorRaw";
            public const string trackSelectionMode3 = "FsarRaw";    
    }

}
