/*
 * Drives a native finger-tracking library for each hand in two stages. A tracking stage turns
 * accelerometer, gyro and time-of-flight inputs into quaternions, and a mapping stage takes those
 * quaternions and produces finger outputs, including closure percentages. RunAlgoStep runs both
 * stages in order for one hand and raises MappingOutputsReady with the result. After Start,
 * reading tracking outputs with GetFingerTrackingOutputs raises FingerTrackingOutputsReady, whose
 * handler runs the mapping stage and also ends by raising MappingOutputsReady. The latest closure
 * vector per hand is kept in static fields shared by every instance.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using UnityEngine;

namespace QUATELIN
{
    public class Tracking
    {

        #region Calibration Native Functions - RIGHT HAND
        /// <summary>
        /// The structs are passed by ref, so the native side reads or fills the caller's copy in
        /// place, and their field order is the layout the library sees.
        /// </summary>
        [DllImport(TrackingCommons.DllNameFingerTracking, CallingConvention = CallingConvention.Cdecl)]
        public static extern void initializeMapping_Right();
        [DllImport(TrackingCommons.DllNameFingerTracking, CallingConvention = CallingConvention.Cdecl)]
        public static extern void stepMapping_Right();
        [DllImport(TrackingCommons.DllNameFingerTracking, CallingConvention = CallingConvention.Cdecl)]
        public static extern void setInputs_Right(ref TrackingCommons.ExternalMappingInputs input);
        [DllImport(TrackingCommons.DllNameFingerTracking, CallingConvention = CallingConvention.Cdecl)]
        public static extern void getOutputs_Right(ref TrackingCommons.ExternalMappingOutputs output);
        #endregion

        #region Calibration Native Functions - LEFT HAND
        [DllImport(TrackingCommons.DllNameFingerTracking, CallingConvention = CallingConvention.Cdecl)]
        public static extern void initializeMapping_Left();
        [DllImport(TrackingCommons.DllNameFingerTracking, CallingConvention = CallingConvention.Cdecl)]
        public static extern void stepMapping_Left();
        [DllImport(TrackingCommons.DllNameFingerTracking, CallingConvention = CallingConvention.Cdecl)]
        public static extern void setInputs_Left(ref TrackingCommons.ExternalMappingInputs input);
        [DllImport(TrackingCommons.DllNameFingerTracking, CallingConvention = CallingConvention.Cdecl)]
        public static extern void getOutputs_Left(ref TrackingCommons.ExternalMappingOutputs output);
        #endregion

        #region Finger Tracking Native Functions - RIGHT HAND
        [DllImport(TrackingCommons.DllNameFingerTracking, CallingConvention = CallingConvention.Cdecl)]
        public static extern void initializeFingerTracking_Right();
        [DllImport(TrackingCommons.DllNameFingerTracking, CallingConvention = CallingConvention.Cdecl)]
        public static extern void stepFingerTracking_Right();
        [DllImport(TrackingCommons.DllNameFingerTracking, CallingConvention = CallingConvention.Cdecl)]
        public static extern void setFingerTrackingInputs_Right(ref TrackingCommons.ExternalFingerTrackingInputs input);
        /// <summary>
        /// Private, like the left-hand reader further down; outside code gets tracking outputs only
        /// through GetFingerTrackingOutputs, which also raises the event.
        /// </summary>
        [DllImport(TrackingCommons.DllNameFingerTracking, CallingConvention = CallingConvention.Cdecl)]
        private static extern void getFingerTrackingOutputs_Right(ref TrackingCommons.ExternalFingerTrackingOutputs output);
        #endregion

        #region Finger Tracking Native Functions - LEFT HAND
        [DllImport(TrackingCommons.DllNameFingerTracking, CallingConvention = CallingConvention.Cdecl)]
        public static extern void initializeFingerTracking_Left();
        [DllImport(TrackingCommons.DllNameFingerTracking, CallingConvention = CallingConvention.Cdecl)]
        public static extern void stepFingerTracking_Left();
        [DllImport(TrackingCommons.DllNameFingerTracking, CallingConvention = CallingConvention.Cdecl)]
        public static extern void setFingerTrackingInputs_Left(ref TrackingCommons.ExternalFingerTrackingInputs input);
        #endregion

        #region ResetToF Native Functions
        [DllImport(TrackingCommons.DllNameFingerTracking, CallingConvention = CallingConvention.Cdecl)]
        public static extern void trackingTimer2zero_Right();

        [DllImport(TrackingCommons.DllNameFingerTracking, CallingConvention = CallingConvention.Cdecl)]
        public static extern void trackingTimer2zero_Left();

        #endregion

        #region Native Utilities
        /// <summary>
        /// Left-hand counterpart of the private right-hand reader; GetFingerTrackingOutputs and
        /// RunAlgoStep are its callers in this class.
        /// </summary>
        [DllImport(TrackingCommons.DllNameFingerTracking, CallingConvention = CallingConvention.Cdecl)]
        private static extern void getFingerTrackingOutputs_Left(ref TrackingCommons.ExternalFingerTrackingOutputs output);

        #endregion

        #region Events
        /// <summary>
        /// The type parameter is named like the nested args class, but the events close it with
        /// that class, so handlers receive MappingOutputsReadyEventArgs.
        /// </summary>
        public delegate void dMappingOutputsReady <MappingOutputsReadyEventArgs>(MappingOutputsReadyEventArgs e);
        public delegate void dFingerTrackingOutputsReady <OutputsReadyFingerTrackingEventArgs>(OutputsReadyFingerTrackingEventArgs e);
        /// <summary>
        /// Holds the last right-hand closure vector, overwritten by every right-hand mapping read
        /// in RunAlgoStep or GetMappingOutputs; because it is static, all instances share it, and
        /// _PERCENTAGE_CLOSURES_SX plays the same role for the left hand.
        /// </summary>
        public static Vector3 _PERCENTAGE_CLOSURES = new Vector3(0.0f, 0.0f, 0.0f);
        public static Vector3 _PERCENTAGE_CLOSURES_SX = new Vector3(0.0f, 0.0f, 0.0f);


        /// <summary>
        /// Reads the current mapping outputs without stepping the algorithm, updates that hand's
        /// static closure vector and raises MappingOutputsReady; any side other than RIGHT is
        /// treated as the left hand.
        /// </summary>
        public void GetMappingOutputs(HAND_SIDE handSide)
        {

            var isRight = handSide == HAND_SIDE.RIGHT;
            TrackingCommons.ExternalMappingOutputs data = new TrackingCommons.ExternalMappingOutputs();

            if (isRight)
            {
                getOutputs_Right(ref data);
                _PERCENTAGE_CLOSURES = data.outputbus_b.PERCENTAGE_CLOSURES;
            }
            else
            {
                getOutputs_Left(ref data);
                // The left side writes the separate _SX vector, so the two hands' closures do not
                // overwrite each other.
                _PERCENTAGE_CLOSURES_SX = data.outputbus_b.PERCENTAGE_CLOSURES;
            }

            MappingOutputsReadyEventArgs args = new MappingOutputsReadyEventArgs(data, handSide);
            MappingOutputsReady?.Invoke(args);
        }


        public event dMappingOutputsReady<MappingOutputsReadyEventArgs> MappingOutputsReady;
        /// <summary>
        /// Runs one full cycle for one hand: set tracking inputs, step tracking, read tracking
        /// outputs, copy them into mapping inputs, step mapping, read mapping outputs, store
        /// closures and raise the event. Each step reads what the previous one wrote into the
        /// native state, so the order cannot change. The call blocks until both steps finish and
        /// all handlers return.
        /// </summary>
        public void RunAlgoStep(TrackingCommons.ExternalFingerTrackingInputs fingerTrackingInputs, HAND_SIDE handSide)
        {
          

            if (handSide == HAND_SIDE.RIGHT)
            {

                
                setFingerTrackingInputs_Right(ref fingerTrackingInputs);

                // The native step runs on its own highest-priority thread, and Join blocks the
                // caller until it ends, so the outputs read next come from this step.
                object lockStepRightAlg = new object();
                System.Threading.Thread stepRightAlg = new System.Threading.Thread(() =>
                {
                    lock (lockStepRightAlg)
                    {
                        stepFingerTracking_Right();
                    }
                });
                stepRightAlg.Priority = System.Threading.ThreadPriority.Highest;
                stepRightAlg.Start();
                stepRightAlg.Join();

                TrackingCommons.ExternalFingerTrackingOutputs fingerTrackingOutputs = new TrackingCommons.ExternalFingerTrackingOutputs();
                getFingerTrackingOutputs_Right(ref fingerTrackingOutputs);

                // Mapping inputs are built from the tracking outputs just read, with HAND_MODEL
                // fixed by AssignInputs.
                TrackingCommons.ExternalMappingInputs mappingInputs = AssignInputs(fingerTrackingOutputs);

                setInputs_Right(ref mappingInputs);

                object lockStepRightMap = new object();
                System.Threading.Thread stepRightMap = new System.Threading.Thread(() =>
                {
                    lock (lockStepRightMap)
                    {
                        stepMapping_Right();
                    }
                });
                stepRightMap.Priority = System.Threading.ThreadPriority.Highest;
                stepRightMap.Start();
                stepRightMap.Join();

                TrackingCommons.ExternalMappingOutputs data = new TrackingCommons.ExternalMappingOutputs();
                getOutputs_Right(ref data);
                _PERCENTAGE_CLOSURES = data.outputbus_b.PERCENTAGE_CLOSURES;
                

                
                MappingOutputsReadyEventArgs e = new MappingOutputsReadyEventArgs(data, handSide);
                // Handlers run synchronously on the calling thread before RunAlgoStep returns.
                MappingOutputsReady?.Invoke(e);


            }
            else
            {



                // Same sequence with the left-hand imports; the closure vector goes to
                // _PERCENTAGE_CLOSURES_SX.
                setFingerTrackingInputs_Left(ref fingerTrackingInputs);

                object lockStepLeftAlg = new object();
                System.Threading.Thread stepLeftAlg = new System.Threading.Thread(() =>
                {
                    lock (lockStepLeftAlg)
                    {
                        stepFingerTracking_Left();
                    }
                });
                stepLeftAlg.Priority = System.Threading.ThreadPriority.Highest;
                stepLeftAlg.Start();
                stepLeftAlg.Join();


                TrackingCommons.ExternalFingerTrackingOutputs fingerTrackingOutputs = new TrackingCommons.ExternalFingerTrackingOutputs();
                getFingerTrackingOutputs_Left(ref fingerTrackingOutputs);

                TrackingCommons.ExternalMappingInputs mappingInputs = AssignInputs(fingerTrackingOutputs);

                setInputs_Left(ref mappingInputs);


                object lockStepLeftMap = new object();
                System.Threading.Thread stepLeftMap = new System.Threading.Thread(() =>
                {
                    lock (lockStepLeftMap)
                    {
                        stepMapping_Left();
                    }
                });
                stepLeftMap.Priority = System.Threading.ThreadPriority.Highest;
                stepLeftMap.Start();
                stepLeftMap.Join();


                TrackingCommons.ExternalMappingOutputs data = new TrackingCommons.ExternalMappingOutputs();

                getOutputs_Left(ref data);
                _PERCENTAGE_CLOSURES_SX = data.outputbus_b.PERCENTAGE_CLOSURES;
                
                MappingOutputsReadyEventArgs e = new MappingOutputsReadyEventArgs(data, handSide);
                MappingOutputsReady?.Invoke(e);


            }
        }

        /// <summary>
        /// Reads the latest tracking outputs without stepping; after Start, the raised event runs
        /// the mapping stage for the same hand, and a MappingOutputsReady event follows.
        /// </summary>
        public void GetFingerTrackingOutputs(HAND_SIDE handSide)
        {
            TrackingCommons.ExternalFingerTrackingOutputs data = new TrackingCommons.ExternalFingerTrackingOutputs();

            if (handSide == HAND_SIDE.RIGHT)
            {
                getFingerTrackingOutputs_Right(ref data);
            }
            else
            {
                getFingerTrackingOutputs_Left(ref data);
            }

            OutputsReadyFingerTrackingEventArgs args = new OutputsReadyFingerTrackingEventArgs(data, handSide);

            FingerTrackingOutputsReady?.Invoke(args);
        }
        public event dFingerTrackingOutputsReady<OutputsReadyFingerTrackingEventArgs> FingerTrackingOutputsReady; 
        #endregion 

        #region Event Handlers

        /// <summary>
        /// Handler attached by Start: it converts the tracking outputs carried in the event into
        /// mapping inputs and steps that hand's mapping on a joined thread. It then calls
        /// GetMappingOutputs to read the result and raise MappingOutputsReady.
        /// </summary>
        void RunMappingStep(OutputsReadyFingerTrackingEventArgs args)
        {
            TrackingCommons.ExternalMappingInputs inputs = AssignInputs(args.Data);

            if (args.handSide == HAND_SIDE.RIGHT)
            {
                setInputs_Right(ref inputs);

                object lockStepRightMap = new object();
                System.Threading.Thread stepRightMap = new System.Threading.Thread(() =>
                {
                    lock (lockStepRightMap)
                    {
                        stepMapping_Right();
                    }
                });
                stepRightMap.Priority = System.Threading.ThreadPriority.Highest;
                stepRightMap.Start();
                stepRightMap.Join();
                GetMappingOutputs(args.handSide);
               
            }
            else
            {
                
                setInputs_Left(ref inputs);

                object lockStepLeftMap = new object();
                System.Threading.Thread stepLeftMap = new System.Threading.Thread(() =>
                {
                    lock (lockStepLeftMap)
                    {
                        stepMapping_Left();
                    }
                });
                stepLeftMap.Priority = System.Threading.ThreadPriority.Highest;
                stepLeftMap.Start();
                stepLeftMap.Join();
                GetMappingOutputs(args.handSide);
               
            }
        }
        #endregion

        #region Calibration datastructure Assignment
        /// <summary>
        /// Copies the six quaternions and the hand id, status and reset fields from the tracking
        /// output bus into the mapping input bus, and sets HAND_MODEL to 1 on every call. If
        /// anything throws, a zero-initialized input struct is returned instead of the exception.
        /// </summary>
        private TrackingCommons.ExternalMappingInputs AssignInputs(TrackingCommons.ExternalFingerTrackingOutputs externalFingerTrackingOutputs)
        {
            try
            {
                TrackingCommons.ExternalMappingInputs externalMappingInputs = new TrackingCommons.ExternalMappingInputs();
                externalMappingInputs.inputsbus_b.QUATERNION_WRIST_INDEX = externalFingerTrackingOutputs.outputbus_b.QUATERNION_WRIST_INDEX;
                externalMappingInputs.inputsbus_b.QUATERNION_WRIST_MIDDLE = externalFingerTrackingOutputs.outputbus_b.QUATERNION_WRIST_MIDDLE;
                externalMappingInputs.inputsbus_b.QUATERNION_WRIST_THUMB = externalFingerTrackingOutputs.outputbus_b.QUATERNION_WRIST_THUMB;
                externalMappingInputs.inputsbus_b.QUATERNION_INDEX = externalFingerTrackingOutputs.outputbus_b.QUATERNION_INDEX;
                externalMappingInputs.inputsbus_b.QUATERNION_MIDDLE = externalFingerTrackingOutputs.outputbus_b.QUATERNION_MIDDLE;
                externalMappingInputs.inputsbus_b.QUATERNION_THUMB = externalFingerTrackingOutputs.outputbus_b.QUATERNION_THUMB;
                externalMappingInputs.inputsbus_b.ID_HAND = externalFingerTrackingOutputs.outputbus_b.ID_HAND;
                externalMappingInputs.inputsbus_b.STATUS = externalFingerTrackingOutputs.outputbus_b.STATUS;
                externalMappingInputs.inputsbus_b.RESET_TH = externalFingerTrackingOutputs.outputbus_b.RESET_TH;
                externalMappingInputs.inputsbus_b.HAND_MODEL = 1;
                return externalMappingInputs;
            }
            catch (Exception)
            {
                return new TrackingCommons.ExternalMappingInputs();
            }
        }
        #endregion

        /// <summary>
        /// Each call adds another subscription, so calling Start twice makes every tracking event
        /// run the mapping stage twice.
        /// </summary>
        public void Start()
        {
            FingerTrackingOutputsReady += RunMappingStep;
        }

        #region Args
        public class MappingOutputsReadyEventArgs : EventArgs
        {
            /// <summary>
            /// ExternalMappingOutputs is a struct, so the args hold their own copy of the outputs,
            /// and changes to it reach neither the native library nor the caller's struct.
            /// </summary>
            public TrackingCommons.ExternalMappingOutputs Data { get; private set;  }
            /// <summary>
            /// Unlike the tracking args, the hand side here has a public setter, so a handler can
            /// change it for handlers that run after it.
            /// </summary>
            public HAND_SIDE handSide { get; set; }

            public MappingOutputsReadyEventArgs(TrackingCommons.ExternalMappingOutputs data,
            HAND_SIDE handSide)
            {
                this.Data = data;
                this.handSide = handSide;
            }

        }

        public class OutputsReadyFingerTrackingEventArgs : EventArgs
        {
            /// <summary>
            /// Also a struct copy, here of the outputs read by GetFingerTrackingOutputs.
            /// </summary>
            public TrackingCommons.ExternalFingerTrackingOutputs Data { get; private set;}
            public HAND_SIDE handSide { get; private set; }

            public OutputsReadyFingerTrackingEventArgs(TrackingCommons.ExternalFingerTrackingOutputs data, HAND_SIDE handSide)
            {
                this.Data = data;
                this.handSide = handSide;
            }

        }
        #endregion
    }
}
