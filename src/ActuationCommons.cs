/*
 * Turns text commands for force, temperature and texture into settings on one of two TouchDIVER
 * bracelets and queues the resulting byte packet for sending. Each set method parses its strings,
 * finds the bracelet by hand side and the actuation point by name, and writes the values to that
 * point or to all four points. It then calls SendBytesActToDevice, which acts only when the
 * bracelet is connected and TrackingCommons.remote_algo_activated is set. ComposeActuationDataPack
 * copies the bracelet's bytes into a shared per-hand buffer and, under a lock, leaves a single
 * clone in the matching queue. firstTouchDIVER and secondTouchDIVER must be assigned before any
 * call, because every lookup dereferences them.
 */
using System;
using System.Collections.Generic;

namespace QUATELIN
{
    public class ActuationCommons
    {
        /// <summary>
        /// These are 32-byte send buffers that persist across calls. Each compose overwrites only
        /// the first getNB() bytes, so any later bytes keep their earlier contents. The buffer is
        /// cloned before it is queued, so a later write does not change a packet that is already
        /// waiting.
        /// </summary>
        public static byte[] actBytesToSendFirst = { 0xFF, 0xFF, 0x64, 0x7D, 0x00, 0x7D, 0xFF, 0xFF,
                                                      0xFF, 0xFF, 0x64, 0x7D, 0x00, 0x7D, 0xFF, 0xFF,
                                                      0xFF, 0xFF, 0x64, 0x7D, 0x00, 0x7D, 0xFF, 0xFF,
                                                      0xFF, 0xFF, 0x64, 0x7D, 0x00, 0x7D, 0xFF, 0xFF };

        public static byte[] actBytesToSendSecond = { 0xFF, 0xFF, 0x64, 0x7D, 0x00, 0x7D, 0xFF, 0xFF,
                                                      0xFF, 0xFF, 0x64, 0x7D, 0x00, 0x7D, 0xFF, 0xFF,
                                                      0xFF, 0xFF, 0x64, 0x7D, 0x00, 0x7D, 0xFF, 0xFF,
                                                      0xFF, 0xFF, 0x64, 0x7D, 0x00, 0x7D, 0xFF, 0xFF };

        /// <summary>
        /// Holds the same 32 bytes that both send buffers start with.
        /// </summary>
        public static byte[] nullActPacket = { 0xFF, 0xFF, 0x64, 0x7D, 0x00, 0x7D, 0xFF, 0xFF,
                                               0xFF, 0xFF, 0x64, 0x7D, 0x00, 0x7D, 0xFF, 0xFF,
                                               0xFF, 0xFF, 0x64, 0x7D, 0x00, 0x7D, 0xFF, 0xFF,
                                               0xFF, 0xFF, 0x64, 0x7D, 0x00, 0x7D, 0xFF, 0xFF };

        /// <summary>
        /// Each list is its own lock object in ComposeActuationDataPack, where it is trimmed so
        /// that only the newest packet remains.
        /// </summary>
        public static LinkedList<byte[]> queueFirst  = new LinkedList<byte[]>();
        public static LinkedList<byte[]> queueSecond = new LinkedList<byte[]>();

        public static TouchDIVER secondTouchDIVER;
        public static TouchDIVER firstTouchDIVER;

        /// <summary>
        /// Only fx and fy are parsed into the two-element force array. When no actuation point is
        /// given, all four points receive the same array instance.
        /// </summary>
        public static void setForce(string fx, string fy, string fz, string handSide, string actuationPoint = "")
        {

            try
            {
                float[] force = { Utils.ParseFloat(fx, 255), Utils.ParseFloat(fy, 255) };

                {
                    for (int i = 0; i < force.Length; i++)
                    {
                        // A NaN or infinite component is replaced with 0 before it reaches any
                        // device. The other set methods do not apply this filter.
                        if (float.IsNaN(force[i]) || float.IsInfinity(force[i]))
                            force[i] = 0;
                    }

                    // An empty actuationPoint resolves to INDEX here, but in that case the result
                    // goes unused because the else branch sets every point.
                    ACTUATION_POINT ap = apFromStr(actuationPoint);
                    TouchDIVER touchDIVER = GetBraceletByHand(handSide);

                    // An unmatched hand side returns a placeholder whose DeviceID is Unknown, so
                    // the method exits without writing anything or sending.
                    if (touchDIVER.DeviceID == DeviceID.Unknown) return;

                    if (actuationPoint != "")
                    {
                        touchDIVER.getDevice(ap).force = force;
                    }
                    else
                    {
                        touchDIVER.getDevice(ACTUATION_POINT.THUMB).force = force;
                        touchDIVER.getDevice(ACTUATION_POINT.INDEX).force = force;
                        touchDIVER.getDevice(ACTUATION_POINT.MIDDLE).force = force;
                        touchDIVER.getDevice(ACTUATION_POINT.PALM).force = force;
                    }
                    SendBytesActToDevice(handSide);// send the packet

                }
            }
            catch (FormatException e)
            {
                // A FormatException from parsing is logged here. Any other failure, such as a null
                // bracelet field, falls through to the general catch below.
                UnityEngine.Debug.Log("Unable to parse force message: please, check format: " + e.ToString());
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log("Exception in setForce: " + e.ToString());
            }
        }

        /// <summary>
        /// Follows the same flow as setForce, with one scalar applied to the chosen point or to all
        /// four. NaN and infinity are not filtered here.
        /// </summary>
        public static void setTemperature(string temperature, string handSide, string actuationPoint = "")
        {
            try
            {
                float deg = Utils.ParseFloat(temperature, 255);

                ACTUATION_POINT ap = apFromStr(actuationPoint);
                TouchDIVER touchDIVER = GetBraceletByHand(handSide);

                if (touchDIVER.DeviceID == DeviceID.Unknown) return;

                if (actuationPoint != "")
                {
                    touchDIVER.getDevice(ap).temperature = deg;
                }
                else
                {
                    touchDIVER.getDevice(ACTUATION_POINT.THUMB).temperature = deg;
                    touchDIVER.getDevice(ACTUATION_POINT.INDEX).temperature = deg;
                    touchDIVER.getDevice(ACTUATION_POINT.MIDDLE).temperature = deg;
                    touchDIVER.getDevice(ACTUATION_POINT.PALM).temperature = deg;
                }
                SendBytesActToDevice(handSide);// send the packet

            }
            catch (FormatException e)
            {
                UnityEngine.Debug.Log("Unable to parse temperature message: please, check format: " + e.ToString());
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log("Exception in setTemperature: " + e.ToString());
            }
        }

        public static void setTexture(string textureId, string vx, string vy, string vz, string volume, string handSide, string actuationPoint = "")
        {
            try
            {
                // int.Parse throws FormatException for non-integer text, so the whole command is
                // skipped and logged.
                int texture = int.Parse(textureId);
                float coordZ = Utils.ParseFloat(vz, 255);
                float coordVol = Utils.ParseFloat(volume, 255);
                // Only the upper bound is applied: a parsed 0.8 becomes 0.5, and any value at or
                // below 0.5 passes through unchanged.
                coordZ = coordZ <= 0.5f ? coordZ : 0.5f;//clamping in 0 --- 0.5

                float[] speed = { Utils.ParseFloat(vx, 255), Utils.ParseFloat(vy, 255), coordZ };// XYZ speed ( x, y, 0.5 > z > 0 ), value must be divided by 10 on the server side ( 0 < VALUE < 50 )
                ACTUATION_POINT ap = apFromStr(actuationPoint);
                TouchDIVER touchDIVER = GetBraceletByHand(handSide);

                if (touchDIVER.DeviceID == DeviceID.Unknown) return;

                if(actuationPoint != "")
                {
                    Device device = touchDIVER.getDevice(ap);
                    device.textureId = texture;
                    device.velocity = speed;
                    device.volume = coordVol;
                } else
                {
                    // All four points share the same speed array instance, along with the same
                    // texture id and volume.
                    touchDIVER.getDevice(ACTUATION_POINT.THUMB).textureId = texture;
                    touchDIVER.getDevice(ACTUATION_POINT.THUMB).velocity = speed;
                    touchDIVER.getDevice(ACTUATION_POINT.THUMB).volume = coordVol;

                    touchDIVER.getDevice(ACTUATION_POINT.INDEX).textureId = texture;
                    touchDIVER.getDevice(ACTUATION_POINT.INDEX).velocity = speed;
                    touchDIVER.getDevice(ACTUATION_POINT.INDEX).volume = coordVol;

                    touchDIVER.getDevice(ACTUATION_POINT.MIDDLE).textureId = texture;
                    touchDIVER.getDevice(ACTUATION_POINT.MIDDLE).velocity = speed;
                    touchDIVER.getDevice(ACTUATION_POINT.MIDDLE).volume = coordVol;

                    touchDIVER.getDevice(ACTUATION_POINT.PALM).textureId = texture;
                    touchDIVER.getDevice(ACTUATION_POINT.PALM).velocity = speed;
                    touchDIVER.getDevice(ACTUATION_POINT.PALM).volume = coordVol;
                }

                SendBytesActToDevice(handSide);// send the packet

            }
            catch (FormatException e)
            {
                UnityEngine.Debug.Log("Unable to parse texture message: please, check format: " + e.ToString());
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log("Exception in setTexture: " + e.ToString());
            }


        }


        /// <summary>
        /// The match is exact and case-sensitive. Any other string, including "" or "thumb", maps
        /// to INDEX.
        /// </summary>
        public static ACTUATION_POINT apFromStr(string ap)
        {
            switch (ap)
            {
                case "THUMB":
                    return ACTUATION_POINT.THUMB;
                case "INDEX":
                    return ACTUATION_POINT.INDEX;
                case "MIDDLE":
                    return ACTUATION_POINT.MIDDLE;
                case "PALM":
                    return ACTUATION_POINT.PALM;
                default:
                    return ACTUATION_POINT.INDEX;
            }
        }

        /// <summary>
        /// The bracelet's enum name is compared with the text, so the caller must pass the name
        /// exactly, for example "RIGHT". If both bracelets have the same side, firstTouchDIVER
        /// wins. When nothing matches, a fresh placeholder with DeviceID.Unknown is returned, and
        /// callers detect it by that id.
        /// </summary>
        public static TouchDIVER GetBraceletByHand(string handSide)
        {
            if(firstTouchDIVER.handSide.ToString() == handSide)
            {
                return firstTouchDIVER;
            }
            else if (secondTouchDIVER.handSide.ToString() == handSide)
            {
                return secondTouchDIVER;
            }
            return new TouchDIVER(HAND_SIDE.RIGHT, DeviceID.Unknown);
        }

        /// <summary>
        /// Unlike the string overload, this falls back to firstTouchDIVER rather than to a
        /// placeholder.
        /// </summary>
        public static TouchDIVER GetBraceletByHand(HAND_SIDE handSide)
        {

            if (firstTouchDIVER.handSide == handSide)
            {
                return firstTouchDIVER;
            }
            else if (secondTouchDIVER.handSide == handSide)
            {
                return secondTouchDIVER;
            }
            return firstTouchDIVER;
        }

        /// <summary>
        /// The bracelet's own hand side picks the buffer and queue. RIGHT goes to the first buffer
        /// and queue, and anything else goes to the second, whichever field the bracelet sits in.
        /// Both blocks are checked, so if both bracelets match handSide, both are composed.
        /// </summary>
        public static void SendBytesActToDevice(string handSide)
        {
            if (firstTouchDIVER.isConnected && TrackingCommons.remote_algo_activated)
            {
                if (handSide == firstTouchDIVER.handSide.ToString())//is right
                {
                    if (firstTouchDIVER.handSide == HAND_SIDE.RIGHT)
                    {
                        ComposeActuationDataPack(firstTouchDIVER, true);
                    }
                    else
                    {
                        ComposeActuationDataPack(firstTouchDIVER, false);
                    }
                }
            }
            if (secondTouchDIVER.isConnected && TrackingCommons.remote_algo_activated)
            {
                if (handSide == secondTouchDIVER.handSide.ToString())//is right
                {
                    if (secondTouchDIVER.handSide == HAND_SIDE.LEFT)
                    {
                        ComposeActuationDataPack(secondTouchDIVER, false);
                    }
                    else
                    {
                        ComposeActuationDataPack(secondTouchDIVER, true);
                    }
                }
            }
        }

        /// <summary>
        /// isRightHand selects between actBytesToSendFirst/queueFirst and
        /// actBytesToSendSecond/queueSecond.
        /// </summary>
        public static void ComposeActuationDataPack(TouchDIVER bracelet, bool isRightHand)
        {
            int nb = bracelet.getNB();

            // device ID from 0 to 1
            int k = (int)bracelet.DeviceID;
            // Only DeviceID values that cast to 0 or 1 continue. Any other value returns without
            // touching the buffers.
            if (k < 0 || k > 1) return;

            if (isRightHand)
            {
                // getBytes() is called on every iteration. If nb is above 32, the index throws
                // IndexOutOfRangeException, which the calling set method's general catch logs.
                for (int i = 0; i < nb; i++)
                {
                    actBytesToSendFirst[i] = bracelet.getBytes()[i];
                }

                // The new snapshot is appended and older entries are removed. If a consumer has
                // not yet taken the previous packet, that packet is dropped and Count stays at 1.
                lock (queueFirst)
                {
                    // keep only last element
                    queueFirst.AddLast((byte[])actBytesToSendFirst.Clone());
                    while (queueFirst.Count > 1)
                        queueFirst.RemoveFirst();
                }
                    
            } 
            else
            {
                for (int i = 0; i < nb; i++)
                {
                    actBytesToSendSecond[i] = bracelet.getBytes()[i];
                }

                // The same snapshot-and-trim step runs for the second queue under its own lock.
                lock (queueSecond)
                {
                    // keep only last element
                    queueSecond.AddLast((byte[])actBytesToSendSecond.Clone());
                    while (queueSecond.Count > 1)
                        queueSecond.RemoveFirst();
                }
            }
        }
    }
}
