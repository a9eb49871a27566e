/* Stand-in for the plug-in's native library, which runs the upscalers on the game's GPU device. It stands
   for a card that runs DLSS, FSR 3 and XeSS but not FSR 4; evaluating copies the colour texture into the
   output nearest-pixel, and every event says in the message what it did. */
#include <stdio.h>
#include <string.h>

enum { DLSS = 1, FSR3 = 2, XESS = 8, READY = 1 << 16 };

/* The field order of Native.Params. */
typedef struct {
    int backend, model, inW, inH, outW, outH;
    float *color, *depth, *motion, *output;
    float jitterX, jitterY, mvScaleX, mvScaleY, sharpness, frameTimeMs, cameraNear, cameraFar, fovY;
    int reset, hdr, depthInverted;
} Params;

static int available, frames;
static char message[256];

void WU_SetModFolder(const unsigned short *dir) { (void)dir; }
int WU_Renderer(void) { return 0; } /* a device was handed over */
int WU_Available(void) { return available; }
const char *WU_Message(void) { return message; }

static void Event(int id, void *data)
{
    static const char *names[] = { "none", "DLSS", "FSR 3", "FSR 4", "XeSS" };
    const Params *p = data;
    if (id == 1) {
        available = DLSS | FSR3 | XESS | READY;
        strcpy(message, "Upscalers this device runs: DLSS, FSR 3, XeSS");
    } else if (id == 2) {
        for (int y = 0; y < p->outH; y++)
            for (int x = 0; x < p->outW; x++)
                memcpy(p->output + 4 * (y * p->outW + x),
                       p->color + 4 * (y * p->inH / p->outH * p->inW + x * p->inW / p->outW), 4 * sizeof(float));
        /* The history starts again on a reset. */
        frames = p->reset ? 1 : frames + 1;
        snprintf(message, sizeof message, "%s %dx%d to %dx%d, jitter %.4f %.4f, sharpness %.2f, reset %d, frame %d of history",
                 names[p->backend], p->inW, p->inH, p->outW, p->outH, p->jitterX, p->jitterY, p->sharpness, p->reset, frames);
    } else if (id == 3) {
        frames = 0;
        strcpy(message, "Released: history forgotten");
    }
}

void *WU_EventFunc(void) { return (void *)Event; }
