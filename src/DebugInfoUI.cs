/*
 * Holds a two-hand tree of debug values. A DebugInfoUI owns one right and one left hand, each hand
 * owns four fingers keyed by actuation point, and each finger owns a texture, a temperature and a
 * force record. Building a DebugInfoUI builds the whole tree with default values, because each
 * hand constructor creates its four fingers and each finger constructor creates its three records.
 * Callers reach a finger by hand name and then by actuation point or its name, and compare whole
 * trees with Equals, which walks down every level to the individual numbers.
 */
using Newtonsoft.Json;

namespace QUATELIN
{
    public class DebugInfoUI
    {
        public DebugRightHand rightHand { get; set; }
        public DebugLeftHand leftHand { get; set; }

        public DebugInfoUI()
        {
            rightHand = new DebugRightHand();
            leftHand = new DebugLeftHand();
        }

        /// <summary>
        /// Deep comparison that delegates to the hands' Equals, which compare fingers and then
        /// their records, so two trees are equal only when every stored number, side and point
        /// matches.
        /// </summary>
        public override bool Equals(object obj)
        {
            var item = obj as DebugInfoUI;
            return
                item != null &&
                item.rightHand.Equals(rightHand) &&
                item.leftHand.Equals(leftHand);
        }

        /// <summary>
        /// Matches only the exact, case-sensitive strings "RightHand" and "LeftHand"; any other
        /// text, such as "righthand", gives null, and so does a null argument, since string == does
        /// not throw on null.
        /// </summary>
        public DebugHand getHand(string hand)
        {
            if (hand == "RightHand") return rightHand;
            if (hand == "LeftHand") return leftHand;
            return null;
        }

        public class DebugForce
        {
            public float fx { get; set; }
            public float fy { get; set; }
            public float fz { get; set; }

            public DebugForce()
            {
                this.fx = 0;
                this.fy = 0;
                this.fz = 0;
            }

            public DebugForce(float fx, float fy, float fz)
            {
                this.fx = fx;
                this.fy = fy;
                this.fz = fz;
            }

            /// <summary>
            /// Compares components with exact float equality, so values that differ only by
            /// rounding are unequal, and a component holding NaN never equals anything, itself
            /// included.
            /// </summary>
            public override bool Equals(object obj)
            {
                var force = obj as DebugForce;
                return
                    force != null &&
                    fx == force.fx &&
                    fy == force.fy &&
                    fz == force.fz;
            }
        }

        public class DebugTexture
        {
            public int id { get; set; }
            public float vx { get; set; }
            public float vy { get; set; }
            public float vz { get; set; }
            public float volume { get; set; }

            /// <summary>
            /// A finger built from side and point alone gets these values, so two such fingers
            /// compare equal on texture.
            /// </summary>
            public DebugTexture()
            {
                this.id = 255;
                this.vx = 0.5f;
                this.vy = 0f;
                this.vz = 0.5f;
                this.volume = 100;
            }

            /// <summary>
            /// volume arrives as an int and is stored in the float property, so a fractional volume
            /// cannot be passed through this constructor.
            /// </summary>
            public DebugTexture(int id, float vx, float vy, float vz, int volume)
            {
                this.id = id;
                this.vx = vx;
                this.vy = vy;
                this.vz = vz;
                this.volume = volume;
            }

            public override bool Equals(object obj)
            {
                var item = obj as DebugTexture;
                return
                    item != null &&
                    this.id == item.id &&
                    this.vx == item.vx &&
                    this.vy == item.vy &&
                    this.vz == item.vz &&
                    this.volume == item.volume;
            }
        }

        public class DebugTemperature
        {
            public float value { get; set; }

            public DebugTemperature()
            {
                this.value = 255;
            }

            public DebugTemperature(float value)
            {
                this.value = value;
            }

            public override bool Equals(object obj)
            {
                var item = obj as DebugTemperature;
                return
                    item != null &&
                    this.value == item.value;
            }
        }

        /// <summary>
        /// Base for both hands; the four fields stay null until a subclass constructor assigns
        /// them, and Equals needs all four set.
        /// </summary>
        public class DebugHand
        {
            public DebugFinger thumb;
            public DebugFinger index;
            public DebugFinger middle;
            public DebugFinger palm;

            public override bool Equals(object obj)
            {
                var item = obj as DebugHand;
                return
                    item != null &&
                    thumb.Equals(item.thumb) &&
                    index.Equals(item.index) &&
                    middle.Equals(item.middle) &&
                    palm.Equals(item.palm);
            }

            public DebugFinger getFinger(ACTUATION_POINT actuationPoint)
            {
                if (actuationPoint == ACTUATION_POINT.THUMB) return thumb;
                if (actuationPoint == ACTUATION_POINT.INDEX) return index;
                if (actuationPoint == ACTUATION_POINT.MIDDLE) return middle;
                if (actuationPoint == ACTUATION_POINT.PALM) return palm;
                return null;
            }

            /// <summary>
            /// Case-sensitive name lookup that mirrors the enum overload; unknown names give null,
            /// while a null argument throws NullReferenceException because Equals is called on it.
            /// </summary>
            public DebugFinger getFinger(string finger)
            {
                if (finger.Equals("THUMB")) return thumb;
                if (finger.Equals("INDEX")) return index;
                if (finger.Equals("MIDDLE")) return middle;
                if (finger.Equals("PALM")) return palm;
                return null;
            }
        }

        /// <summary>
        /// Fills all four fingers for the right side, and DebugLeftHand does the same for the left,
        /// so each finger records which hand and point it belongs to.
        /// </summary>
        public class DebugRightHand : DebugHand
        {
            public DebugRightHand()
            {
                this.thumb = new DebugFinger(HAND_SIDE.RIGHT, ACTUATION_POINT.THUMB);
                this.index = new DebugFinger(HAND_SIDE.RIGHT, ACTUATION_POINT.INDEX);
                this.middle = new DebugFinger(HAND_SIDE.RIGHT, ACTUATION_POINT.MIDDLE);
                this.palm = new DebugFinger(HAND_SIDE.RIGHT, ACTUATION_POINT.PALM);
            }
        }
        public class DebugLeftHand : DebugHand
        {
            public DebugLeftHand()
            {
                this.thumb = new DebugFinger(HAND_SIDE.LEFT, ACTUATION_POINT.THUMB);
                this.index = new DebugFinger(HAND_SIDE.LEFT, ACTUATION_POINT.INDEX);
                this.middle = new DebugFinger(HAND_SIDE.LEFT, ACTUATION_POINT.MIDDLE);
                this.palm = new DebugFinger(HAND_SIDE.LEFT, ACTUATION_POINT.PALM);
            }
        }

        public class DebugFinger
        {
            /// <summary>
            /// Leaves texture, temperature and force null; they must be assigned before this finger
            /// takes part in Equals on either side.
            /// </summary>
            public DebugFinger() { }

            public DebugFinger(HAND_SIDE side, ACTUATION_POINT point)
            {
                this.side = side;
                this.point = point;
                this.texture = new DebugTexture();
                this.temperature = new DebugTemperature();
                this.force = new DebugForce();
            }

            /// <summary>
            /// Stores the given records by reference, so the caller's objects become part of this
            /// finger and later changes to them show through here.
            /// </summary>
            public DebugFinger(DebugTexture texture, DebugTemperature temperature, DebugForce force, HAND_SIDE side, ACTUATION_POINT point)
            {
                this.texture = texture;
                this.temperature = temperature;
                this.force = force;
                this.side = side;
                this.point = point;
            }

            public DebugTexture texture { get; set; }
            public DebugTemperature temperature { get; set; }
            public DebugForce force { get; set; }
            public HAND_SIDE side { get; set; }
            public ACTUATION_POINT point { get; set; }

            /// <summary>
            /// Rejects null or non-finger arguments up front, then calls Equals on the other
            /// finger's records with this finger's records as arguments; side and point compare as
            /// enum values.
            /// </summary>
            public override bool Equals(object obj)
            {
                var item = obj as DebugFinger;
                return
                    item != null &&
                    item.texture.Equals(texture) &&
                    item.temperature.Equals(temperature) &&
                    item.force.Equals(force) &&
                    item.side.Equals(side) &&
                    item.point.Equals(point);
            }
        }
    }
}
