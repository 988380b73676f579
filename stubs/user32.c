/* Stand-in for user32.dll's display calls, for machines without Windows: a 1920 x 2560 panel
 * whose mode is one line, "width height orientation autorotation", in the file named by
 * USER32_DISPLAY (else /tmp/user32-display); with no file it stands at 1920 2560 0 1.
 * The build turns this into libuser32.so, where Mono looks for "user32.dll". */
#include <stdio.h>
#include <stdlib.h>

#define DM_DISPLAYORIENTATION 0x00000080
#define DM_PELSWIDTH 0x00080000
#define DM_PELSHEIGHT 0x00100000
#define DISP_CHANGE_BADMODE (-2)
#define PANEL_WIDTH 1920
#define PANEL_HEIGHT 2560

/* DEVMODEA, with the display members of its unions. */
typedef struct
{
    char deviceName[32];
    unsigned short specVersion, driverVersion, size, driverExtra;
    unsigned int fields;
    int positionX, positionY;
    int displayOrientation;
    unsigned int displayFixedOutput;
    short color, duplex, yResolution, ttOption, collate;
    char formName[32];
    unsigned short logPixels;
    unsigned int bitsPerPel;
    int pelsWidth, pelsHeight;
    unsigned int rest[10];
} DEVMODEA;

typedef struct
{
    int width, height, orientation, autoRotation;
} Mode;

static const char *modePath(void)
{
    const char *path = getenv("USER32_DISPLAY");
    return path && *path ? path : "/tmp/user32-display";
}

static Mode readMode(void)
{
    Mode mode = { PANEL_WIDTH, PANEL_HEIGHT, 0, 1 }, read;
    FILE *file = fopen(modePath(), "r");
    if (file)
    {
        if (fscanf(file, "%d %d %d %d", &read.width, &read.height, &read.orientation, &read.autoRotation) == 4)
        {
            mode = read;
        }
        fclose(file);
    }
    return mode;
}

static void writeMode(Mode mode)
{
    FILE *file = fopen(modePath(), "w");
    if (file)
    {
        fprintf(file, "%d %d %d %d\n", mode.width, mode.height, mode.orientation, mode.autoRotation);
        fclose(file);
    }
}

int EnumDisplaySettingsA(const char *deviceName, int modeNum, DEVMODEA *devMode)
{
    Mode mode = readMode();
    devMode->pelsWidth = mode.width;
    devMode->pelsHeight = mode.height;
    devMode->displayOrientation = mode.orientation;
    devMode->fields = DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYORIENTATION;
    return 1;
}

/* Takes the fields that devMode flags; a size beyond the panel, as it stands turned, changes nothing. */
int ChangeDisplaySettingsExA(const char *deviceName, DEVMODEA *devMode, void *hwnd, unsigned int flags, void *param)
{
    Mode mode = readMode();
    if (devMode->fields & DM_PELSWIDTH)
    {
        mode.width = devMode->pelsWidth;
    }
    if (devMode->fields & DM_PELSHEIGHT)
    {
        mode.height = devMode->pelsHeight;
    }
    if (devMode->fields & DM_DISPLAYORIENTATION)
    {
        mode.orientation = devMode->displayOrientation;
    }
    int turned = mode.orientation % 2;
    if (mode.width <= 0 || mode.height <= 0 ||
        mode.width > (turned ? PANEL_HEIGHT : PANEL_WIDTH) || mode.height > (turned ? PANEL_WIDTH : PANEL_HEIGHT))
    {
        return DISP_CHANGE_BADMODE;
    }
    writeMode(mode);
    return 0;
}

/* Exported as "#2507", user32's ordinal for it, by the build's objcopy. */
int SetAutoRotation(int enable)
{
    Mode mode = readMode();
    mode.autoRotation = enable != 0;
    writeMode(mode);
    return 1;
}
