/*
 * Holds the actuation values for one actuation point and keeps an 8-byte frame in step with them:
 * each property setter rewrites only its own slots (0-1 force, 2 volume, 3-5 velocity, 6
 * temperature, 7 texture id). Force and temperature are scaled through Utils.convert, using ranges
 * picked by the two mode-loop methods, so a range change reaches the frame only the next time that
 * property is set. updateFromString and updateFromBin feed every setter in frame order.
 * dataToString and dataToBin write the stored property values back out without reading the frame.
 */
using System;

namespace QUATELIN
{
    public class Device
    {
        /// <summary>
        /// MIN_FORCE..MAX_FORCE (126..250) serves as the open-loop range and
        /// MIN_TEMPERATURE..MAX_TEMPERATURE (0..125) as the closed-loop range, for both force and
        /// temperature.
        /// </summary>
        public const float MAX_FORCE = 250f;
        public const float MAX_TEMPERATURE = 125f;
        public const float MAX_VELOCITY = 250f;
        public const float MIN_FORCE = 126f;
        public const float MIN_TEMPERATURE = 0f;
        public const float MIN_VOLUME = 0f;
        public const float MAX_VOLUME = 100f;
        public const float MIN_VELOCITY = 0f;

        public ACTUATION_POINT actuationPoint = ACTUATION_POINT.INDEX;

        private float _min_force = MIN_FORCE;
        private float _max_force = MAX_FORCE;
        private float _min_temperature = MIN_TEMPERATURE;
        private float _max_temperature = MAX_TEMPERATURE;

        private float[] _force = new float[3] { 0f, 0f, 0f };
        private float _temperature = 0.5f;
        private float _volume = 100f;
        private int _textureId = 255;
        private float[] _velocity = new float[3] { 0.5f, 0f, 0.5f };

        /// <summary>
        /// Frame contents before any setter runs; Reset swaps in a different set of defaults.
        /// </summary>
        private byte[] bytes = new byte[8] { 0, 0, 0, 125, 0, 125, 255, 255 };

        public Device(ACTUATION_POINT actuationPoint)
        {
            this.actuationPoint = actuationPoint;
        }

        /// <summary>
        /// OPEN selects the 126..250 range and CLOSE the 0..125 range; any other value keeps the
        /// current range. Bytes already in the frame are not rescaled.
        /// </summary>
        public void UpdateForceModeLoop(MODE_LOOP modeLoop)
        {
            switch (modeLoop)
            {
                case MODE_LOOP.OPEN:
                    _min_force = MIN_FORCE;
                    _max_force = MAX_FORCE;
                    break;
                case MODE_LOOP.CLOSE:
                    _min_force = MIN_TEMPERATURE;
                    _max_force = MAX_TEMPERATURE;
                    break;
            }
        }

        /// <summary>
        /// Same two ranges as UpdateForceModeLoop, applied to temperature instead of force.
        /// </summary>
        public void UpdateTemperatureModeLoop(MODE_LOOP modeLoop)
        {
            switch (modeLoop)
            {
                case MODE_LOOP.OPEN:
                    _min_temperature = MIN_FORCE;
                    _max_temperature = MAX_FORCE;
                    break;
                case MODE_LOOP.CLOSE:
                    _min_temperature = MIN_TEMPERATURE;
                    _max_temperature = MAX_TEMPERATURE;
                    break;
            }
        }

        public float[] force
        {
            set
            {
                _force = value;
                // Only elements 0 and 1 are read, so the array must hold at least two values; a
                // third value is ignored.
                for (uint i = 0; i < 2; i++) bytes[i] = Utils.convert(_force[i], _min_force, _max_force);
            }
            get
            {
                return _force;
            }
        }

        public float volume
        {
            set
            {
                _volume = value;
                // Convert.ToByte rounds to the nearest integer and throws OverflowException
                // outside 0..255, so volume goes into the frame unscaled.
                bytes[2] = Convert.ToByte(_volume);
            }
            get
            {
                return _volume;
            }
        }

        public float temperature
        {
            set
            {
                _temperature = value;
                // The value 255 is written to the frame as is; every other value is scaled through
                // the current temperature range.
                if (_temperature != 255) bytes[6] = Utils.convert(_temperature, _min_temperature, _max_temperature);
                else bytes[6] = 255;
            }
            get
            {
                return _temperature;
            }
        }

        public int textureId
        {
            set
            {
                _textureId = value;
                // The cast keeps only the low 8 bits in an unchecked context, so 300 is written as
                // 44.
                bytes[7] = (byte)_textureId;
            }
            get
            {
                return _textureId;
            }
        }

        public float[] velocity
        {
            set
            {
                _velocity = value;
                // Velocity always uses the fixed 0..250 range, whatever the mode loop.
                for (uint i = 0; i < 3; i++) bytes[3 + i] = Utils.convert(_velocity[i], MIN_VELOCITY, MAX_VELOCITY);
            }
            get
            {
                return _velocity;
            }
        }

        public void updateFromString(string str)
        {
            string[] strTab = str.Split(new char[] { ';' });

            // With fewer than eight fields the device is left untouched. Extra fields, such as the
            // empty one after dataToString's trailing semicolon, are ignored. The field order is
            // force0;force1;volume;vel0;vel1;vel2;temperature;textureId.
            if (strTab.Length < 8) return;

            uint k = 0;
            // float.Parse uses the current culture, so the decimal separator has to match the one
            // dataToString produced.
            force = new float[] { float.Parse(strTab[k++]), float.Parse(strTab[k++]) };

            volume = float.Parse(strTab[k++]);

            velocity = new float[] { float.Parse(strTab[k++]), float.Parse(strTab[k++]), float.Parse(strTab[k++]) };

            temperature = float.Parse(strTab[k++]);
            textureId = int.Parse(strTab[k++]);
        }

        /// <summary>
        /// Reads the first eight bytes of the argument, which shadows the frame field. Every value
        /// except volume and texture id is divided by 100, so byte 50 becomes 0.5.
        /// </summary>
        public void updateFromBin(byte[] bytes)
        {
            if (bytes == null)
                return;

            int k = 0;
            force = new float[] { bytes[k++] / MAX_VOLUME, bytes[k++] / MAX_VOLUME };

            volume = bytes[k++];

            velocity = new float[] { bytes[k++] / MAX_VOLUME, bytes[k++] / MAX_VOLUME, bytes[k++] / MAX_VOLUME };

            temperature = bytes[k++] / MAX_VOLUME;
            textureId = bytes[k];
        }

        /// <summary>
        /// Only the frame is replaced; the stored values stay, so getBytes returns these defaults
        /// until a setter rewrites its slots.
        /// </summary>
        public void Reset()
        {
            bytes = new byte[8] { 255, 255, 100, 125, 0, 125, 255, 255 };
        }

        /// <summary>
        /// Inverse of updateFromBin: fractions are multiplied by 100 and rounded, so force 0.5
        /// gives 50, and any result outside 0..255 makes Convert.ToByte throw. Unlike the frame, no
        /// Utils.convert scaling is applied.
        /// </summary>
        public byte[] dataToBin()
        {
            byte[] bytes =
            {
                Convert.ToByte(_force[0] * MAX_VOLUME),
                Convert.ToByte(_force[1] * MAX_VOLUME),
                Convert.ToByte(_volume),
                Convert.ToByte(_velocity[0] * MAX_VOLUME),
                Convert.ToByte(_velocity[1] * MAX_VOLUME),
                Convert.ToByte(_velocity[2] * MAX_VOLUME),
                Convert.ToByte(temperature * MAX_VOLUME),
                Convert.ToByte(textureId)
            };
            return bytes;
        }

        /// <summary>
        /// Writes the eight fields in the order updateFromString expects, each followed by a
        /// semicolon. With a '.' decimal separator, a new device gives 0;0;100;0.5;0;0.5;0.5;255;.
        /// </summary>
        public string dataToString()
        {
            string strDatas = "";

            for (int i = 0; i < 2; i++)
                strDatas += this._force[i] + ";";

            strDatas += this._volume + ";";

            for (int i = 0; i < 3; i++)
                strDatas += this._velocity[i] + ";";

            strDatas += this._temperature + ";";
            strDatas += this._textureId + ";";
            return strDatas;
        }

        public override string ToString()
        {
            return actuationPoint.ToString();
        }

        /// <summary>
        /// Returns the live frame array itself, so later setter calls show up in it and writes by
        /// the caller change it.
        /// </summary>
        public byte[] getBytes()
        {
            return bytes;
        }
    }
}
