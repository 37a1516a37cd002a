/*
 * Stand-in for the maker's native finger-tracking library "tracking" (the finger-tracking and
 * mapping algorithm that Tracking.cs imports), which cannot be had here.
 * It exports the 18 functions Tracking.cs declares, with structs that mirror TrackingCommons
 * field for field, and runs a plain algorithm whose outputs come from its inputs, kept per hand:
 * the finger-tracking step keeps the last inputs and counts its steps; the mapping step turns the
 * index, proximal and middle ToF readings into closures (255 minus the reading) and reports
 * calibration running (1) for its first 50 steps, then done (2).
 */
#include <string.h>

typedef struct { float x, y, z; } Vector3;
typedef struct { float x, y, z, w; } Vector4;

typedef struct {
    Vector3 Accel_Bracciale;
    Vector3 Gyro_Bracciale;
    Vector3 Accel_DitaleP;
    Vector3 Gyro_DitaleP;
    float TofP;
    Vector3 Accel_DitaleI;
    Vector3 Gyro_DitaleI;
    float TofI;
    Vector3 Accel_DitaleM;
    Vector3 Gyro_DitaleM;
    float TofM;
    float ID_Hand;
    float Beta_Wrist;
    float Beta_Thumb;
    float Beta_Index;
    float Beta_Middle;
    Vector3 PERCENTAGE_CLOSURES;
} ExternalFingerTrackingInputs;

typedef struct {
    Vector4 QUATERNION_WRIST_INDEX;
    Vector4 QUATERNION_WRIST_MIDDLE;
    Vector4 QUATERNION_WRIST_THUMB;
    Vector4 QUATERNION_INDEX;
    Vector4 QUATERNION_MIDDLE;
    Vector4 QUATERNION_THUMB;
    float ID_HAND;
    float STATUS;
    float RESET_TH;
} ExternalFingerTrackingOutputs;

typedef struct {
    Vector4 QUATERNION_WRIST_INDEX;
    Vector4 QUATERNION_WRIST_MIDDLE;
    Vector4 QUATERNION_WRIST_THUMB;
    Vector4 QUATERNION_INDEX;
    Vector4 QUATERNION_MIDDLE;
    Vector4 QUATERNION_THUMB;
    float ID_HAND;
    float STATUS;
    float RESET_TH;
    float HAND_MODEL;
} ExternalMappingInputs;

typedef struct {
    unsigned char OUTPUT_I;
    unsigned char OUTPUT_P;
    unsigned char OUTPUT_M;
    unsigned char CALIBRATION_STATUS;
    unsigned char CALIBRATION_WRONG;
    unsigned char RESET_TOF_COUNT;
    float ABDUCTION_THUMB_Y;
    float ABDUCTION_THUMB_X;
    float ABDUCTION_THUMB_Z;
    float ABDUCTION_INDEX;
    float ABDUCTION_MIDDLE;
    Vector3 PERCENTAGE_CLOSURES;
} ExternalMappingOutputs;

#define CALIBRATION_STEPS 50
#define CALIBRATION_RUNNING 1
#define CALIBRATION_DONE 2 /* QuatelinSdkConstants.Calibration.STATE_RUN */

typedef struct {
    ExternalFingerTrackingInputs fingerInputs;
    unsigned long fingerSteps;
    ExternalMappingInputs mappingInputs;
    unsigned long mappingSteps;
    ExternalMappingOutputs mappingOutputs;
} Hand;

static Hand right, left;

static unsigned char closure(float tof)
{
    float value = 255.0f - tof;
    if (value < 0.0f) value = 0.0f;
    if (value > 255.0f) value = 255.0f;
    return (unsigned char)value;
}

static void stepMapping(Hand *hand)
{
    ExternalMappingOutputs *out = &hand->mappingOutputs;
    memset(out, 0, sizeof(*out));
    out->OUTPUT_I = closure(hand->fingerInputs.TofI);
    out->OUTPUT_P = closure(hand->fingerInputs.TofP);
    out->OUTPUT_M = closure(hand->fingerInputs.TofM);
    out->PERCENTAGE_CLOSURES.x = out->OUTPUT_I / 255.0f;
    out->PERCENTAGE_CLOSURES.y = out->OUTPUT_P / 255.0f;
    out->PERCENTAGE_CLOSURES.z = out->OUTPUT_M / 255.0f;
    hand->mappingSteps++;
    out->CALIBRATION_STATUS = hand->mappingSteps <= CALIBRATION_STEPS ? CALIBRATION_RUNNING : CALIBRATION_DONE;
}

static void getFingerTrackingOutputs(Hand *hand, ExternalFingerTrackingOutputs *output)
{
    memset(output, 0, sizeof(*output));
    output->ID_HAND = hand->fingerInputs.ID_Hand;
    output->STATUS = (float)hand->fingerSteps;
}

static void trackingTimer2zero(Hand *hand)
{
    hand->fingerSteps = 0;
    hand->mappingSteps = 0;
}

void initializeMapping_Right(void) { right.mappingSteps = 0; memset(&right.mappingOutputs, 0, sizeof(right.mappingOutputs)); }
void stepMapping_Right(void) { stepMapping(&right); }
void setInputs_Right(ExternalMappingInputs *input) { right.mappingInputs = *input; }
void getOutputs_Right(ExternalMappingOutputs *output) { *output = right.mappingOutputs; }

void initializeMapping_Left(void) { left.mappingSteps = 0; memset(&left.mappingOutputs, 0, sizeof(left.mappingOutputs)); }
void stepMapping_Left(void) { stepMapping(&left); }
void setInputs_Left(ExternalMappingInputs *input) { left.mappingInputs = *input; }
void getOutputs_Left(ExternalMappingOutputs *output) { *output = left.mappingOutputs; }

void initializeFingerTracking_Right(void) { right.fingerSteps = 0; memset(&right.fingerInputs, 0, sizeof(right.fingerInputs)); }
void stepFingerTracking_Right(void) { right.fingerSteps++; }
void setFingerTrackingInputs_Right(ExternalFingerTrackingInputs *input) { right.fingerInputs = *input; }
void getFingerTrackingOutputs_Right(ExternalFingerTrackingOutputs *output) { getFingerTrackingOutputs(&right, output); }

void initializeFingerTracking_Left(void) { left.fingerSteps = 0; memset(&left.fingerInputs, 0, sizeof(left.fingerInputs)); }
void stepFingerTracking_Left(void) { left.fingerSteps++; }
void setFingerTrackingInputs_Left(ExternalFingerTrackingInputs *input) { left.fingerInputs = *input; }
void getFingerTrackingOutputs_Left(ExternalFingerTrackingOutputs *output) { getFingerTrackingOutputs(&left, output); }

void trackingTimer2zero_Right(void) { trackingTimer2zero(&right); }
void trackingTimer2zero_Left(void) { trackingTimer2zero(&left); }
