/*
 * Stand-in for the board and its Windows-only USB HID library (AtUsbHid.dll), which cannot be
 * had here. It is not the real library: it exports only the four functions that the program
 * calls and pretends to be one board.
 *
 * ATUSBHID_DEVICE names a file. While that file exists it holds, as text such as 0x003D, the
 * product ID of the one board plugged in. ATUSBHID_LOG, when set, names a file to which every
 * 64-byte report written is appended. After each write the board has one 65-byte input report
 * ready: zeros, with the board's product code at byte 4. A board unplugged while open takes no
 * more writes and gives no more reports.
 *
 * Build: gcc -shared -fPIC -o libAtUsbHid.so AtUsbHid.c
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define VID 0x04D8
#define OUTPUT_REPORT_LENGTH 64
#define INPUT_REPORT_LENGTH 65
#define INDEX_RESPONSE_PRODUCT_CODE 4

static unsigned int openProductId;
static int reportReady;
static unsigned char inputReport[INPUT_REPORT_LENGTH];

/* Returns the product ID of the board plugged in, or 0 when none is. */
static unsigned int pluggedProductId(void)
{
    const char *deviceFile = getenv("ATUSBHID_DEVICE");
    char text[32] = "";
    FILE *f;

    if (deviceFile == NULL || (f = fopen(deviceFile, "r")) == NULL)
        return 0;
    if (fgets(text, sizeof text, f) == NULL)
        text[0] = '\0';
    fclose(f);
    return (unsigned int)strtoul(text, NULL, 0);
}

int findHidDevice(unsigned int vendorId, unsigned int productId)
{
    reportReady = 0;
    openProductId = (vendorId == VID && productId == pluggedProductId()) ? productId : 0;
    return openProductId != 0;
}

void closeDevice(void)
{
    openProductId = 0;
    reportReady = 0;
}

int writeData(const unsigned char *data)
{
    const char *logFile = getenv("ATUSBHID_LOG");
    FILE *f;

    if (openProductId == 0 || pluggedProductId() != openProductId)
        return 0;
    if (logFile != NULL && (f = fopen(logFile, "ab")) != NULL)
    {
        fwrite(data, 1, OUTPUT_REPORT_LENGTH, f);
        fclose(f);
    }
    /* Product IDs 0x3F, 0x3E, 0x3D and 0x3C answer with product codes 1, 2, 3 and 4. */
    memset(inputReport, 0, sizeof inputReport);
    inputReport[INDEX_RESPONSE_PRODUCT_CODE] = (unsigned char)(0x40 - openProductId);
    reportReady = 1;
    return 1;
}

int readData(unsigned char *data)
{
    if (!reportReady)
        return 0;
    memcpy(data, inputReport, INPUT_REPORT_LENGTH);
    reportReady = 0;
    return 1;
}
