/*
 * Stand-in for the maker's native codec library (libBrariTo.AudioConverter.so), which cannot be
 * had here. It has exactly the exports that the three NativeMethods classes import and decodes
 * G.711 mu-law (PCMU) and A-law (PCMA) frames, and RTP packets carrying payload type 0 or 8, to
 * 16-bit PCM at 8000 Hz, one output channel per party. Anything else is refused with a negative
 * status and a message for GetLastAudioConverterErrorMessage.
 * A converter made with an initial buffering delay holds its output back until every party has
 * that much audio, or until it is flushed.
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SAMPLE_RATE 8000
#define TYPE_RTP 1
#define TYPE_PCMU 2
#define TYPE_PCMA 6
#define WAVEFORMATEX_SIZE 18

typedef struct
{
    int16_t *samples;
    size_t length;
    size_t capacity;
    int hasFirstTimestamp;
    uint64_t firstTimestampUs;
} Channel;

typedef struct
{
    unsigned char parties;
    int flushed;
    size_t delayFrames;
    size_t readSamples;
    Channel *channels;
} Converter;

static __thread char lastError[256];

static int Fail(const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(lastError, sizeof(lastError), format, args);
    va_end(args);
    return -1;
}

static int16_t DecodeMuLaw(uint8_t value)
{
    int t;
    value = (uint8_t)~value;
    t = (((value & 0x0F) << 3) + 0x84) << ((value & 0x70) >> 4);
    return (int16_t)((value & 0x80) ? (0x84 - t) : (t - 0x84));
}

static int16_t DecodeALaw(uint8_t value)
{
    int t, segment;
    value ^= 0x55;
    t = (value & 0x0F) << 4;
    segment = (value & 0x70) >> 4;
    if (segment == 0)
        t += 8;
    else
        t = (t + 0x108) << (segment - 1);
    return (int16_t)((value & 0x80) ? t : -t);
}

static int Reserve(Channel *channel, size_t length)
{
    if (length <= channel->capacity)
        return 0;
    size_t capacity = channel->capacity ? channel->capacity : 1024;
    while (capacity < length)
        capacity *= 2;
    int16_t *samples = realloc(channel->samples, capacity * sizeof(int16_t));
    if (samples == NULL)
        return Fail("out of memory");
    memset(samples + channel->capacity, 0, (capacity - channel->capacity) * sizeof(int16_t));
    channel->samples = samples;
    channel->capacity = capacity;
    return 0;
}

/* Finds the G.711 payload of a frame: the frame itself, or the payload of an RTP packet. */
static int GetPayload(uint8_t type, const uint8_t *frame, size_t length, const uint8_t **payload, size_t *payloadLength, uint8_t *codec)
{
    if (type == TYPE_PCMU || type == TYPE_PCMA)
    {
        *payload = frame;
        *payloadLength = length;
        *codec = type;
        return 0;
    }
    if (type != TYPE_RTP)
        return Fail("input data type %u is not supported", type);
    if (length < 12 || (frame[0] >> 6) != 2)
        return Fail("bad RTP header");
    size_t offset = 12 + 4 * (size_t)(frame[0] & 0x0F);
    size_t end = length;
    if (frame[0] & 0x10)
    {
        if (offset + 4 > length)
            return Fail("bad RTP header extension");
        offset += 4 + 4 * (size_t)((frame[offset + 2] << 8) | frame[offset + 3]);
    }
    if ((frame[0] & 0x20) && length > 0)
    {
        if (frame[length - 1] > length)
            return Fail("bad RTP padding");
        end -= frame[length - 1];
    }
    if (offset > end)
        return Fail("bad RTP header");
    uint8_t payloadType = frame[1] & 0x7F;
    if (payloadType == 0)
        *codec = TYPE_PCMU;
    else if (payloadType == 8)
        *codec = TYPE_PCMA;
    else
        return Fail("RTP payload type %u is not supported", payloadType);
    *payload = frame + offset;
    *payloadLength = end - offset;
    return 0;
}

/* Decodes a frame into a party's channel at the given sample offset, silence filling any gap. */
static int Place(Converter *converter, uint8_t party, uint8_t type, const uint8_t *frame, size_t length, int append, size_t offset)
{
    const uint8_t *payload = NULL;
    size_t payloadLength = 0;
    uint8_t codec = 0;
    if (converter == NULL)
        return Fail("no converter");
    if (party >= converter->parties)
        return Fail("party %u is out of range", party);
    if (GetPayload(type, frame, length, &payload, &payloadLength, &codec) < 0)
        return -1;
    Channel *channel = &converter->channels[party];
    if (append)
        offset = channel->length;
    if (Reserve(channel, offset + payloadLength) < 0)
        return -1;
    for (size_t i = 0; i < payloadLength; i++)
        channel->samples[offset + i] = codec == TYPE_PCMU ? DecodeMuLaw(payload[i]) : DecodeALaw(payload[i]);
    if (offset + payloadLength > channel->length)
        channel->length = offset + payloadLength;
    return (int)payloadLength;
}

static size_t AvailableFrames(const Converter *converter)
{
    size_t frames = converter->channels[0].length;
    for (unsigned i = 1; i < converter->parties; i++)
    {
        size_t length = converter->channels[i].length;
        if (converter->flushed ? length > frames : length < frames)
            frames = length;
    }
    return frames;
}

static int AvailableSamples(const Converter *converter)
{
    size_t frames = AvailableFrames(converter);
    if (!converter->flushed && frames < converter->delayFrames)
        return 0;
    return (int)(frames * converter->parties - converter->readSamples);
}

void GetLastAudioConverterErrorMessage(char *buffer, size_t bufferSize)
{
    if (buffer != NULL && bufferSize > 0)
        snprintf(buffer, bufferSize, "%s", lastError);
}

uintptr_t CreateAudioConverterWithDelay(unsigned char numberOfParties, uint32_t initialBufferingDelayMs)
{
    if (numberOfParties == 0)
    {
        Fail("a converter needs at least one party");
        return 0;
    }
    Converter *converter = calloc(1, sizeof(Converter));
    if (converter == NULL || (converter->channels = calloc(numberOfParties, sizeof(Channel))) == NULL)
    {
        free(converter);
        Fail("out of memory");
        return 0;
    }
    converter->parties = numberOfParties;
    converter->delayFrames = (size_t)initialBufferingDelayMs * SAMPLE_RATE / 1000;
    return (uintptr_t)converter;
}

uintptr_t CreateAudioConverter(unsigned char numberOfParties)
{
    return CreateAudioConverterWithDelay(numberOfParties, 0);
}

void DestroyAudioConverter(uintptr_t handle)
{
    Converter *converter = (Converter *)handle;
    if (converter == NULL)
        return;
    for (unsigned i = 0; i < converter->parties; i++)
        free(converter->channels[i].samples);
    free(converter->channels);
    free(converter);
}

int AudioConverterInputFrame(uintptr_t handle, uint8_t party, uint8_t type, const uint8_t *frame, size_t length)
{
    return Place((Converter *)handle, party, type, frame, length, 1, 0) < 0 ? -1 : 0;
}

int AudioConverterInputFramePacket(uintptr_t handle, uint8_t party, uint8_t type, uint32_t timestampSeconds, uint16_t timestampMicroseconds, const uint8_t *frame, size_t length)
{
    Converter *converter = (Converter *)handle;
    if (converter == NULL || party >= converter->parties)
        return Fail("party %u is out of range", party);
    Channel *channel = &converter->channels[party];
    uint64_t timestamp = (uint64_t)timestampSeconds * 1000000 + timestampMicroseconds;
    if (!channel->hasFirstTimestamp)
    {
        channel->hasFirstTimestamp = 1;
        channel->firstTimestampUs = timestamp;
    }
    if (timestamp < channel->firstTimestampUs)
        return Fail("packet is older than the first packet of party %u", party);
    size_t offset = (size_t)((timestamp - channel->firstTimestampUs) * SAMPLE_RATE / 1000000);
    return Place(converter, party, type, frame, length, 0, offset) < 0 ? -1 : 0;
}

int AudioConverterFlush(uintptr_t handle)
{
    Converter *converter = (Converter *)handle;
    if (converter == NULL)
        return Fail("no converter");
    converter->flushed = 1;
    return 0;
}

int InputData(uintptr_t handle, uint8_t dataType, const uint8_t *data, size_t dataLength)
{
    return Place((Converter *)handle, 0, dataType, data, dataLength, 1, 0);
}

int GetNumberOfAvailableSamples(uintptr_t handle)
{
    Converter *converter = (Converter *)handle;
    if (converter == NULL)
        return Fail("no converter");
    return AvailableSamples(converter);
}

/* Copies up to numberOfSamples available samples, interleaved, as 16-bit values into output. */
static int CopyOutput(uintptr_t handle, uint8_t *output, size_t numberOfSamples)
{
    Converter *converter = (Converter *)handle;
    if (converter == NULL)
        return Fail("no converter");
    size_t count = (size_t)AvailableSamples(converter);
    if (numberOfSamples < count)
        count = numberOfSamples;
    for (size_t i = 0; i < count; i++, converter->readSamples++)
    {
        size_t frame = converter->readSamples / converter->parties;
        const Channel *channel = &converter->channels[converter->readSamples % converter->parties];
        int16_t sample = frame < channel->length ? channel->samples[frame] : 0;
        memcpy(output + 2 * i, &sample, 2);
    }
    return (int)count;
}

int ReadOutput(uintptr_t handle, int16_t *sampleBuffer, size_t numberOfSamples)
{
    return CopyOutput(handle, (uint8_t *)sampleBuffer, numberOfSamples);
}

int GetNumberOfAvailableBytes(uintptr_t handle)
{
    int samples = GetNumberOfAvailableSamples(handle);
    return samples < 0 ? samples : samples * 2;
}

int ReadOutputBytes(uintptr_t handle, uint8_t *sampleBuffer, size_t numberOfBytes)
{
    int samples = CopyOutput(handle, sampleBuffer, numberOfBytes / 2);
    return samples < 0 ? samples : samples * 2;
}

int GetOutputFormat(uintptr_t handle, void *buffer, size_t bufferSize)
{
    Converter *converter = (Converter *)handle;
    if (converter == NULL)
        return Fail("no converter");
    if (buffer == NULL || bufferSize < WAVEFORMATEX_SIZE)
        return Fail("output format buffer of %zu bytes is under %d", bufferSize, WAVEFORMATEX_SIZE);
    uint16_t channels = converter->parties;
    uint16_t fields16[] = { 1, channels };
    uint32_t fields32[] = { SAMPLE_RATE, SAMPLE_RATE * 2u * channels };
    uint16_t tail[] = { (uint16_t)(2 * channels), 16, 0 };
    uint8_t *out = buffer;
    memcpy(out, fields16, 4);
    memcpy(out + 4, fields32, 8);
    memcpy(out + 12, tail, 6);
    return 0;
}

int AddTargetSampleRates(uintptr_t handle, const uint32_t *sampleRates, size_t length)
{
    if (handle == 0)
        return Fail("no converter");
    for (size_t i = 0; i < length; i++)
        if (sampleRates[i] == SAMPLE_RATE)
            return 0;
    return Fail("only %d Hz output is supported", SAMPLE_RATE);
}
