/* Stand-in for InsydeDCHU.dll, the firmware (BIOS and embedded controller) interface, which this
 * machine lacks. It does the firmware's part on memory kept in one state file, named by the
 * environment variable INSYDEDCHU_STATE (default InsydeDCHU.state in the working folder); a missing
 * or short file reads as zeroes. Offsets in the file:
 *   0x00000  wmi[256][256]           data last set for each command (command 16 at 0x1000)
 *   0x10000  app_settings[256][256]  app settings, a page each (page 1 offset 0x2d at 0x1012d)
 *   0x20000  ec_ram[0x10000]         EC RAM
 *   0x30000  h2ram[0x10000]          H2RAM
 *   0x40000  ec_version[4][5]        EC version, parts 0 to 3
 *   0x40014  cc_style                control-center style byte
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static struct {
    unsigned char wmi[256][256];
    unsigned char app_settings[256][256];
    unsigned char ec_ram[0x10000];
    unsigned char h2ram[0x10000];
    unsigned char ec_version[4][5];
    unsigned char cc_style;
} st;

static const char *state_path(void)
{
    const char *path = getenv("INSYDEDCHU_STATE");
    return path && *path ? path : "InsydeDCHU.state";
}

static void load(void)
{
    FILE *f = fopen(state_path(), "rb");
    memset(&st, 0, sizeof st);
    if (f) {
        fread(&st, 1, sizeof st, f);
        fclose(f);
    }
}

static int save(void)
{
    FILE *f = fopen(state_path(), "wb");
    size_t n;
    if (!f)
        return 0;
    n = fwrite(&st, 1, sizeof st, f);
    return (fclose(f) == 0 && n == sizeof st) ? 1 : 0;
}

/* Command 107 selects the H2RAM index that 115 reads and 117 writes. */
static unsigned char *h2ram_selected(void)
{
    return &st.h2ram[st.wmi[107][0] | st.wmi[107][1] << 8];
}

int GetDCHU_Data_Integer(int command, int *data)
{
    if (command < 0 || command > 255)
        return 0;
    load();
    memcpy(data, st.wmi[command], sizeof *data);
    return 1;
}

int SetDCHU_Data(int command, const unsigned char *buffer, int length)
{
    if (command < 0 || command > 255 || length < 0 || length > 256)
        return 0;
    load();
    memset(st.wmi[command], 0, 256);
    memcpy(st.wmi[command], buffer, length);
    if (command == 117 && length > 0)
        *h2ram_selected() = buffer[0];
    return save();
}

int GetDCHU_Data_Buffer(int command, unsigned char *buffer)
{
    if (command < 0 || command > 255)
        return 0;
    load();
    if (command == 115)
        buffer[0] = *h2ram_selected();
    else
        memcpy(buffer, st.wmi[command], 256);
    return 1;
}

/* Command 4 takes a 256-byte packet: [0]=0x23 asks the control-center style; [0]=1 is an EC
 * request, [6] saying which, at the big-endian index [1..2] for [3] bytes. */
int SetDCHU_DataEx(int command, const unsigned char *buffer, int length, unsigned char *reply)
{
    unsigned int index, count, i;
    if (command != 4 || length < 7)
        return 0;
    load();
    if (buffer[0] == 0x23) {
        reply[0] = st.cc_style;
        return 1;
    }
    if (buffer[0] != 1)
        return 0;
    index = buffer[1] << 8 | buffer[2];
    count = buffer[3];
    switch (buffer[6]) {
    case 0xB1: /* read EC RAM into reply[1..] */
        for (i = 0; i < count; i++)
            reply[1 + i] = st.ec_ram[(index + i) & 0xFFFF];
        return 1;
    case 0xB2: /* write EC RAM from buffer[4..] */
        for (i = 0; i < count && 4 + i < (unsigned int)length; i++)
            st.ec_ram[(index + i) & 0xFFFF] = buffer[4 + i];
        return save();
    case 0xDE: /* EC version, part buffer[1], into reply[1..5] */
        if (buffer[1] > 3)
            return 0;
        memcpy(reply + 1, st.ec_version[buffer[1]], 5);
        return 1;
    }
    return 0;
}

static unsigned char *app_settings(int page, int offset, int length)
{
    if (page < 0 || page > 255 || offset < 0 || length < 0 || offset + length > 256)
        return NULL;
    load();
    return &st.app_settings[page][offset];
}

int ReadAppSettings(int page, int offset, int length, unsigned char *buffer)
{
    unsigned char *at = app_settings(page, offset, length);
    if (!at)
        return 0;
    memcpy(buffer, at, length);
    return 1;
}

int WriteAppSettings(int page, int offset, int length, const unsigned char *buffer)
{
    unsigned char *at = app_settings(page, offset, length);
    if (!at)
        return 0;
    memcpy(at, buffer, length);
    return save();
}
