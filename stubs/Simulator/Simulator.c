/*
 * Stand-in for the native "Simulator" touch-detection engine (libSimulator.so), which is the
 * maker's and cannot be had. It is not the engine: it exports the entry points that
 * src/Simulator/Net/NativeSimulator.cs binds, with the same packed structs, and computes a plain
 * result from the caller's input so that the library's code can run. A frame's touch is at its
 * brightest byte (the first one on a tie); a frame whose bytes are all 0 has no touch.
 */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

#pragma pack(push, 1)
typedef struct { uint32_t length; uint8_t *ptr; } TypelessArray;
typedef struct { uint8_t isTouched, type; uint32_t x, y, width, height; } Touch;
typedef struct { uint32_t tag; TypelessArray data; } DiagnosisDataElement;
typedef void (*DiagnosisHandler)(void *destination, DiagnosisDataElement *elements, uint32_t nElements);
typedef void (*SendTouchDataHandler)(void *destination, uint8_t count, Touch *touch);
typedef struct { DiagnosisHandler handler; void *destination; } NativeDiagnosisHandler;
typedef struct { TypelessArray data; NativeDiagnosisHandler diagnosis; } TypelessArrayAndDiagnosisHandler;
typedef struct { uint8_t *dataPtr; uint32_t dataCapacity; uint32_t *pLength; } DiagnosisDataPool;
typedef struct { int32_t minX, maxX, minY, maxY; } SimulatorPlatformParameter;
typedef struct { uint32_t type; void *value; } RawDataProcessorComponentParameter;
typedef struct { RawDataProcessorComponentParameter componentParameter; DiagnosisDataPool diagnosis; } ComponentParameterAndDiagnosisDataPool;
typedef struct { TypelessArray data; } TouchScreenParameter;
typedef struct { int16_t X, Y; } TouchProcessorCameraAttitude;
typedef struct { uint16_t Width, Height; uint8_t CameraCount; TouchProcessorCameraAttitude Cameras[8]; } TouchProcessorDiagnosisDescription;
typedef struct { uint16_t Width, HeightOrigin, HeightFocus; } ImageProcessor2DiagnosisDescription;
typedef struct {
    uint32_t TimeDomainValueMin, TimeDomainValueMax, FrequenceDomainValueMin, FrequenceDomainValueMax;
    uint16_t TimeWindowSize, FrequenceWindowSize, FrequenceSourceFrom, FrequenceSourceTo;
} SoundWaveProcessorDiagnosisDescription;
#pragma pack(pop)

enum { COMPONENT_IMAGE = 1, COMPONENT_SOUNDWAVE = 2 };
enum { TAG_RAW_SOURCE = 0, TAG_RAW_BACKGROUND = 1, TAG_RAW_DELTA = 2, TAG_RAW_RESULT = 4,
       TAG_RAW_SOUNDWAVE_PATTERN = 7, TAG_RAW_SOUNDWAVE_POWER = 8,
       TAG_FUSION_RADIANS = 0, TAG_FUSION_SOUNDWAVEPATTERN = 1 };
enum { TOUCH_CHALK = 2, TOUCH_KNUCKLE = 3 };
enum { PATTERN_NONE = 0, PATTERN_UNKNOWN_OBJECT = 1, PATTERN_KNUCKLE = 2 };

typedef struct {
    uint32_t type;
    uint16_t width, height;
    uint8_t bytesPerSample;
    uint16_t samplesPerFrame;
    uint32_t minValue, maxValue;
} Component;

typedef struct {
    SimulatorPlatformParameter range;
    uint32_t width, height;
    SendTouchDataHandler send;
    uint8_t count;
    Component components[];
} Processor;

typedef struct { uint16_t width, height; uint8_t *background; } ImageProcessor;

/* Index of the brightest byte, the first one on a tie; -1 when every byte is 0. */
static long brightest(const uint8_t *data, size_t n)
{
    long best = -1;
    for (size_t i = 0; i < n; i++)
        if (data[i] > 0 && (best < 0 || data[i] > data[best]))
            best = (long)i;
    return best;
}

static void set_screen_size(Processor *p, TouchScreenParameter layout, SimulatorPlatformParameter range)
{
    p->range = range;
    if (layout.data.length >= 4) {
        p->width = layout.data.ptr[0] | layout.data.ptr[1] << 8;
        p->height = layout.data.ptr[2] | layout.data.ptr[3] << 8;
    } else {
        p->width = (uint32_t)(range.maxX - range.minX);
        p->height = (uint32_t)(range.maxY - range.minY);
    }
}

static void write_pool(DiagnosisDataPool pool, const void *value, uint32_t size)
{
    if (pool.dataCapacity < size)
        return;
    memcpy(pool.dataPtr, value, size);
    *pool.pLength = size;
}

static void diagnose(NativeDiagnosisHandler h, DiagnosisDataElement *elements, uint32_t n)
{
    if (h.handler)
        h.handler(h.destination, elements, n);
}

static DiagnosisDataElement element(uint32_t tag, const void *ptr, uint32_t length)
{
    DiagnosisDataElement e = { tag, { length, (uint8_t *)ptr } };
    return e;
}

EXPORT const char *SimulatorGetBuildString(void)
{
    return "Simulator stand-in (stubs/Simulator)";
}

EXPORT uint8_t SimulatorRawDataProccessorExtraImageProcessor2DiagnosisDescription(TypelessArray source, ImageProcessor2DiagnosisDescription *value)
{
    if (source.length != sizeof(*value))
        return 1;
    memcpy(value, source.ptr, sizeof(*value));
    return 0;
}

EXPORT uint8_t SimulatorRawDataProccessorExtraSoundWaveProcessorDiagnosisDescription(TypelessArray source, SoundWaveProcessorDiagnosisDescription *value)
{
    if (source.length != sizeof(*value))
        return 1;
    memcpy(value, source.ptr, sizeof(*value));
    return 0;
}

EXPORT uint8_t SimulatorRawDataProccessorExtraTouchProcessorDiagnosisDescription(TypelessArray source, TouchProcessorDiagnosisDescription *value)
{
    if (source.length != sizeof(*value))
        return 1;
    memcpy(value, source.ptr, sizeof(*value));
    return 0;
}

EXPORT void *SimulatorRawDataProcessorComponentParameterCreateImage(TypelessArray calibrating, uint16_t width, uint16_t height, TypelessArray imageProcessorParameter)
{
    Component *c = calloc(1, sizeof(Component));
    c->type = COMPONENT_IMAGE;
    c->width = width;
    c->height = height;
    return c;
}

EXPORT void *SimulatorRawDataProcessorComponentParameterCreateSoundWave(uint8_t bytesPerSample, uint16_t samplesPerFrame, uint32_t minValue, uint32_t maxValue, TypelessArray soundWaveProcessorParameter)
{
    Component *c = calloc(1, sizeof(Component));
    c->type = COMPONENT_SOUNDWAVE;
    c->bytesPerSample = bytesPerSample;
    c->samplesPerFrame = samplesPerFrame;
    c->minValue = minValue;
    c->maxValue = maxValue;
    return c;
}

EXPORT void SimulatorRawDataProcessorComponentParameterDelete(void *inst)
{
    free(inst);
}

EXPORT void *SimulatorRawDataProcessorCreate(TouchScreenParameter touchScreenParameter, uint8_t cameraCount,
    ComponentParameterAndDiagnosisDataPool *componentParameter, SimulatorPlatformParameter simulatorPlatformParameter,
    void *destination, DiagnosisDataPool diagnosisFusion)
{
    Processor *p = calloc(1, sizeof(Processor) + cameraCount * sizeof(Component));
    set_screen_size(p, touchScreenParameter, simulatorPlatformParameter);
    p->count = cameraCount;
    TouchProcessorDiagnosisDescription fusion = { (uint16_t)p->width, (uint16_t)p->height, 0, { { 0, 0 } } };
    for (int i = 0; i < cameraCount; i++) {
        Component *c = &p->components[i];
        *c = *(Component *)componentParameter[i].componentParameter.value;
        if (c->type == COMPONENT_IMAGE) {
            ImageProcessor2DiagnosisDescription d = { c->width, c->height, c->height };
            write_pool(componentParameter[i].diagnosis, &d, sizeof(d));
            fusion.CameraCount++;
        } else {
            SoundWaveProcessorDiagnosisDescription d = { c->minValue, c->maxValue, 0, c->maxValue - c->minValue,
                c->samplesPerFrame, c->samplesPerFrame / 2, 0, c->samplesPerFrame / 2 };
            write_pool(componentParameter[i].diagnosis, &d, sizeof(d));
        }
    }
    write_pool(diagnosisFusion, &fusion, sizeof(fusion));
    return p;
}

EXPORT void SimulatorRawDataProcessorDelete(void *instance)
{
    free(instance);
}

EXPORT void SimulatorRawDataProcessorSetSendTouchDataCallback(void *instance, SendTouchDataHandler sendTouchData)
{
    ((Processor *)instance)->send = sendTouchData;
}

EXPORT void SimulatorRawDataProcessorGetTouchScreenSize(void *instance, uint32_t *width, uint32_t *height)
{
    *width = ((Processor *)instance)->width;
    *height = ((Processor *)instance)->height;
}

EXPORT void SimulatorRawDataProcessorProcess(void *instance, uint8_t dataCount,
    TypelessArrayAndDiagnosisHandler *data, NativeDiagnosisHandler diagnosisFusion)
{
    Processor *p = instance;
    SimulatorPlatformParameter r = p->range;
    Touch touches[256];
    uint8_t nTouches = 0;
    uint16_t pattern = PATTERN_NONE;
    for (int i = 0; i < p->count; i++) {
        Component *c = &p->components[i];
        TypelessArray frame = i < dataCount ? data[i].data : (TypelessArray){ 0, NULL };
        if (c->type == COMPONENT_IMAGE) {
            size_t n = (size_t)c->width * c->height;
            if (n > frame.length)
                n = frame.length;
            long k = brightest(frame.ptr, n);
            Touch t = { 0 };
            if (k >= 0) {
                long column = k % c->width, row = k / c->width;
                t.isTouched = 1;
                t.x = (uint32_t)(r.minX + column * (r.maxX - r.minX) / c->width);
                t.y = (uint32_t)(r.minY + row * (r.maxY - r.minY) / c->height);
                t.width = (uint32_t)((r.maxX - r.minX) / c->width);
                t.height = (uint32_t)((r.maxY - r.minY) / c->height);
            }
            touches[nTouches++] = t;
            uint8_t touched = t.isTouched;
            if (i < dataCount) {
                DiagnosisDataElement e[] = { element(TAG_RAW_SOURCE, frame.ptr, (uint32_t)n), element(TAG_RAW_RESULT, &touched, 1) };
                diagnose(data[i].diagnosis, e, 2);
            }
        } else {
            uint32_t min = UINT32_MAX, max = 0;
            size_t samples = frame.length / (c->bytesPerSample ? c->bytesPerSample : 1);
            if (samples > c->samplesPerFrame)
                samples = c->samplesPerFrame;
            for (size_t s = 0; s < samples; s++) {
                uint32_t v = 0;
                for (int b = c->bytesPerSample - 1; b >= 0; b--)
                    v = v << 8 | frame.ptr[s * c->bytesPerSample + b];
                min = v < min ? v : min;
                max = v > max ? v : max;
            }
            float power = samples ? (float)(max - min) / (float)(c->maxValue - c->minValue) : 0.0f;
            uint16_t found = power == 0 ? PATTERN_NONE : power < 0.5f ? PATTERN_UNKNOWN_OBJECT : PATTERN_KNUCKLE;
            if (found > pattern)
                pattern = found;
            if (i < dataCount) {
                DiagnosisDataElement e[] = { element(TAG_RAW_SOUNDWAVE_PATTERN, &found, 2), element(TAG_RAW_SOUNDWAVE_POWER, &power, 4) };
                diagnose(data[i].diagnosis, e, 2);
            }
        }
    }
    float radians = 0;
    for (int i = nTouches - 1; i >= 0; i--) {
        touches[i].type = pattern == PATTERN_KNUCKLE ? TOUCH_KNUCKLE : TOUCH_CHALK;
        if (touches[i].isTouched)
            radians = atan2f((float)touches[i].y, (float)touches[i].x);
    }
    DiagnosisDataElement e[] = { element(TAG_FUSION_RADIANS, &radians, 4), element(TAG_FUSION_SOUNDWAVEPATTERN, &pattern, 2) };
    diagnose(diagnosisFusion, e, 2);
    if (p->send)
        p->send(NULL, nTouches, touches);
}

EXPORT void *SimulatorTouchProcessorCreate(TouchScreenParameter touchScreenParameter, uint8_t cameraCount,
    TypelessArray *calibratingParameter, SimulatorPlatformParameter simulatorPlatformParameter, void *destination)
{
    Processor *p = calloc(1, sizeof(Processor));
    set_screen_size(p, touchScreenParameter, simulatorPlatformParameter);
    return p;
}

EXPORT void SimulatorTouchProcessorDelete(void *instance)
{
    free(instance);
}

EXPORT void SimulatorTouchProcessorSetSendTouchDataCallback(void *instance, SendTouchDataHandler sendTouchData)
{
    ((Processor *)instance)->send = sendTouchData;
}

EXPORT void SimulatorTouchProcessorGetTouchScreenSize(void *instance, uint32_t *width, uint32_t *height)
{
    *width = ((Processor *)instance)->width;
    *height = ((Processor *)instance)->height;
}

EXPORT void SimulatorTouchProcessorProcess(void *instance, uint8_t dataCount, TypelessArray *data)
{
    Processor *p = instance;
    SimulatorPlatformParameter r = p->range;
    Touch touches[256];
    for (int i = 0; i < dataCount; i++) {
        long k = brightest(data[i].ptr, data[i].length);
        Touch t = { 0 };
        if (k >= 0) {
            t.isTouched = 1;
            t.type = TOUCH_CHALK;
            t.x = (uint32_t)(r.minX + k * (r.maxX - r.minX) / (long)data[i].length);
            t.y = (uint32_t)(r.minY + data[i].ptr[k] * (r.maxY - r.minY) / 255);
            t.width = t.height = 1;
        }
        touches[i] = t;
    }
    if (p->send)
        p->send(NULL, dataCount, touches);
}

EXPORT void *SimulatorImageProcessorCreate(uint16_t width, uint16_t height, void *pParameter, uint16_t parameterLength)
{
    ImageProcessor *p = malloc(sizeof(ImageProcessor));
    p->width = width;
    p->height = height;
    p->background = calloc((size_t)width * height, 1);
    return p;
}

EXPORT void SimulatorImageProcessorDelete(void *instance)
{
    free(((ImageProcessor *)instance)->background);
    free(instance);
}

EXPORT void SimulatorImageProcessorProcess2(void *instance, uint8_t *data, uint8_t *result, uint8_t resultCapacity,
    uint8_t *resultLength, NativeDiagnosisHandler diagnosis)
{
    ImageProcessor *p = instance;
    size_t n = (size_t)p->width * p->height;
    uint8_t *delta = malloc(n ? n : 1);
    for (size_t i = 0; i < n; i++)
        delta[i] = (uint8_t)abs(data[i] - p->background[i]);
    long k = brightest(delta, n);
    *resultLength = 0;
    if (k >= 0 && resultCapacity >= 4) {
        uint16_t column = (uint16_t)(k % p->width), row = (uint16_t)(k / p->width);
        uint8_t bytes[4] = { column & 0xFF, column >> 8, row & 0xFF, row >> 8 };
        memcpy(result, bytes, 4);
        *resultLength = 4;
    }
    DiagnosisDataElement e[] = { element(TAG_RAW_SOURCE, data, (uint32_t)n), element(TAG_RAW_BACKGROUND, p->background, (uint32_t)n),
                                 element(TAG_RAW_DELTA, delta, (uint32_t)n), element(TAG_RAW_RESULT, result, *resultLength) };
    diagnose(diagnosis, e, 4);
    memcpy(p->background, data, n);
    free(delta);
}

EXPORT uint8_t SimulatorImageProcessorCommand(void *instance, uint8_t commandId, void *inPtr, uint32_t inLength, void *outPtr, uint32_t *outLength)
{
    ImageProcessor *p = instance;
    if (commandId != 32)
        return 0;
    uint32_t n = (uint32_t)p->width * p->height;
    if (n > *outLength)
        n = *outLength;
    memcpy(outPtr, p->background, n);
    *outLength = n;
    return 1;
}
