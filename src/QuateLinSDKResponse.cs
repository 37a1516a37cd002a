/*
 * Parses one response packet into its header fields, payload and validation flags. Initialize
 * reads the 4-byte header (preamble, a byte holding pack ID and status code, two payload-size
 * bytes), copies the payload that follows and takes the final byte as the checksum, using
 * QuatelinSdkProtocol for the bit and checksum work. The Raw* setters keep the typed Preamble and
 * StatusCode in step with the raw bytes. Validate then folds every check into InternalError, so it
 * must run after those fields are set.
 */
using System;
using System.Linq;
using UnityEngine;

namespace QUATELIN
{
    public class QuateLinSDKResponse
    {
        private const int HEADER_SIZE = 4;
        private const int CHECKSUM_SIZE = 1;

        private byte _rawPreamble;
        private byte _rawPackId;
        private byte _rawStatusCode;
        private byte _rawRequestPackId;

        private byte[] _rawResponsePack;
        private PREAMBLE _preamble;
        private STATUS_CODE _statusCode;

        /// <summary>
        /// requestPackId is the ID the reply should carry; Validate compares it with the ID read
        /// from the packet.
        /// </summary>
        public QuateLinSDKResponse(byte[] packResponse, byte requestPackId)
        {
            Initialize(packResponse, requestPackId);
        }

        /// <summary>
        /// Takes the expected ID from the packet itself, so once Initialize gets past its length
        /// check the ID comparison in Validate always matches; packets of one byte or less get ID 0
        /// but then fail the length check anyway.
        /// </summary>
        public QuateLinSDKResponse(byte[] packResponse)
        {
            QuatelinSdkProtocol protocol = new QuatelinSdkProtocol();

            // Pack ID is in second byte.
            var packId = packResponse.Length > (int)BytesIndexPositions.PACK_ID ? protocol.ReadPackIdFromByte(packResponse[(int)BytesIndexPositions.PACK_ID]) : (byte)0;

            Initialize(packResponse, packId);
        }

        private void Initialize(byte[] packResponse, byte requestPackId)
        {

            // Packets shorter than the header stop here with DataPack, RawPacket and the typed
            // fields left at their defaults; a null array throws here, outside the try.
            if (packResponse.Length < HEADER_SIZE)
            {
                InternalError = true;
                return;
            }

            try
            {
                QuatelinSdkProtocol protocol = new QuatelinSdkProtocol();

                _rawResponsePack = packResponse;

                // Assigning through the properties, not the fields, also sets the typed Preamble
                // and StatusCode.
                RawPreamble = packResponse[(int)BytesIndexPositions.PREAMBLE];

                // Pack ID is bits [4..0] in second byte.
                // Packet ID[2..0] – packet type:
                // 000 - Device confirm handshake request
                // 001 - Device data packet
                // 010 - Device config packet
                // 011 - Texture device config packet
                // 100 - Device calibration packet
                // 101 - Device calibration data packet
                var packIdByte = packResponse[(int)BytesIndexPositions.PACK_ID];

                // Payload size is from byte 2 to 3.
                ExpectedPayloadSize = protocol.GetSizeDataPack(packResponse[(int)BytesIndexPositions.PACK_PAYLOAD_SIZE_0],
                                                               packResponse[(int)BytesIndexPositions.PACK_PAYLOAD_SIZE_1]);

                // The same byte carries both values: the low five bits are the pack ID and the top
                // three the status code, e.g. 0xE3 gives ID 3 and status 7.
                RawPackId = protocol.ReadPackIdFromByte(packIdByte);
                RawStatusCode = protocol.ReadStatusCodeFromByte(packIdByte);
                RawRequestPackId = requestPackId;

                // Available payload is the length minus header and checksum; e.g. a 9-byte packet
                // declaring 6 bytes keeps only 4 and sets InvalidPayloadSize. A bare 4-byte packet
                // gives -1, and the array allocation throws into the catch.
                int payloadSize = Math.Min(packResponse.Length - HEADER_SIZE - CHECKSUM_SIZE, ExpectedPayloadSize);
                DataPack = new byte[payloadSize];

                Array.Copy(packResponse, HEADER_SIZE, DataPack, 0, payloadSize);

                InvalidPayloadSize = (payloadSize != ExpectedPayloadSize);

                // Byte at last index is model checksum.
                var modelChecksum = packResponse[packResponse.Length - 1];

                // ValidateChecksumPack returns true on a mismatch, so its result goes straight
                // into the Invalid flag.
                InvalidChecksum = protocol.ValidateChecksumPack(packResponse, modelChecksum);

                Validate();
            }
            catch (Exception)
            {
                // Any exception only marks the response as failed; fields assigned before the
                // throw keep their values.
                InternalError = true;
            }

        }

        // Checksum validation.
        public bool InvalidChecksum { get; set; }

        // Pack ID validataion.
        public bool InvalidPackIdIntegrity { get; set; }

        // Payload size validation.
        public bool InvalidPayloadSize { get; private set; }

        // Preamble
        public byte RawPreamble
        {
            get { return _rawPreamble; }
            set
            {
                _rawPreamble = value;

                // Unrecognized values leave _preamble unchanged, which on a new instance is the
                // enum's default.
                switch (value)
                {
                    case (byte)PREAMBLE.DONGLE:
                        _preamble = PREAMBLE.DONGLE;
                        break;
                    case (byte)PREAMBLE.DEVICE:
                        _preamble = PREAMBLE.DEVICE;
                        break;
                    default:
                        break;
                }
            }
        }

        public bool InternalError { get; set; }

        public byte RawRequestPackId
        {
            get { return _rawRequestPackId; }
            set { _rawRequestPackId = value; }
        }

        // Raw pack ID.
        public byte RawPackId
        {
            get { return _rawPackId; }
            set { _rawPackId = value; }
        }

        // Raw status code.
        public byte RawStatusCode
        {
            get { return _rawStatusCode; }
            set
            {
                _rawStatusCode = value;

                // As with the preamble, an unknown code keeps the previous StatusCode; changing
                // this property later does not update InternalError until Validate runs again.
                switch (value)
                {
                    case (byte)STATUS_CODE.CHECKSUM_ERROR:
                        _statusCode = STATUS_CODE.CHECKSUM_ERROR;
                        break;
                    case (byte)STATUS_CODE.REQUEST_INVALID_STATE:
                        _statusCode = STATUS_CODE.REQUEST_INVALID_STATE;
                        break;
                    case (byte)STATUS_CODE.INTERNAL_ERROR:
                        _statusCode = STATUS_CODE.INTERNAL_ERROR;
                        break;
                    case (byte)STATUS_CODE.INVALID_DATA_LENGTH:
                        _statusCode = STATUS_CODE.INVALID_DATA_LENGTH;
                        break;
                    case (byte)STATUS_CODE.NO_ERROR:
                        _statusCode = STATUS_CODE.NO_ERROR;
                        break;
                    case (byte)STATUS_CODE.PARAM_NOT_SUPPORTED:
                        _statusCode = STATUS_CODE.PARAM_NOT_SUPPORTED;
                        break;
                    case (byte)STATUS_CODE.REQUEST:
                        _statusCode = STATUS_CODE.REQUEST;
                        break;
                    case (byte)STATUS_CODE.REQUEST_NOT_SUPPORTED:
                        _statusCode = STATUS_CODE.REQUEST_NOT_SUPPORTED;
                        break;
                    default:
                        break;
                }
            }
        }

        public int ExpectedPayloadSize { get; private set; }

        public byte[] RawPacket { get { return _rawResponsePack; } }

        public PREAMBLE Preamble { get { return _preamble; } }

        public STATUS_CODE StatusCode { get { return _statusCode; } }

        public byte[] DataPack { get; set; }

        public void Validate()
        {
            // Recomputed on each call, so InternalError is overwritten either way and a later
            // Validate can clear an error set earlier.
            InvalidPackIdIntegrity = RawPackId != RawRequestPackId;

            if (InvalidChecksum || InvalidPackIdIntegrity || InvalidPayloadSize || StatusCode != STATUS_CODE.NO_ERROR)
            {
                InternalError = true;
            }
            else
                InternalError = false;
        }
    }
}
