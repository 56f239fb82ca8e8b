/*
 * Stand-in for the vendor's Windows-only lib_dfu.dll, built as lib_dfu.so for the tests
 * under Mono. It has the same entry points and result numbers as src/NativeMethods.cs,
 * but speaks no device protocol: it checks a DFU file's suffix and CRC, and "downloads"
 * by writing the file's bytes to the connected serial path in paced 256-byte blocks,
 * reporting the events that the real library reports through its callback.
 */
#include <fcntl.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

enum { dfu_event_connected = 1, dfu_event_disconnected = 2, dfu_event_started = 3,
       dfu_event_in_progress = 4, dfu_event_complete = 5 };
enum { dfu_operation_idle = 1, dfu_operation_reconfigure = 2, dfu_operation_download = 4 };
enum { success = 0, aborted = 1, fail_no_transport = 6, fail_file_open = 10,
       fail_file_short = 11, fail_file_suffix = 12, fail_file_crc = 14,
       fail_com_open = 86, fail_com_none = 89, fail_com_fail = 90 };

#define SUFFIX_LENGTH 16
#define BLOCK_SIZE 256
/* 10 bits a byte on a 115200-baud line. */
#define BLOCK_MICROSECONDS (BLOCK_SIZE * 10 * 1000000L / 115200)

typedef void (*dfu_callback)(int e, int op, int bytes_done, int bytes_total, float percent, int result);

struct dfu_instance
{
    dfu_callback callback;
    int fd;
    pthread_t thread;
    int downloading;
    volatile int abort;
    unsigned char *image;
    long length;
};

static unsigned short little16(const unsigned char *p)
{
    return (unsigned short)(p[0] | p[1] << 8);
}

/* Reads the whole file and checks its DFU suffix and CRC. */
static int read_dfu_file(const char *file, unsigned char **image, long *length)
{
    FILE *f = fopen(file, "rb");
    unsigned char *data, *suffix;
    unsigned long crc = 0xFFFFFFFFUL;
    long size, i;
    int bit;

    if (f == NULL)
        return fail_file_open;
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    rewind(f);
    data = malloc(size > 0 ? size : 1);
    if (fread(data, 1, size, f) != (size_t)size)
        size = 0;
    fclose(f);
    if (size < SUFFIX_LENGTH)
    {
        free(data);
        return fail_file_short;
    }

    suffix = data + size - SUFFIX_LENGTH;
    if (memcmp(suffix + 8, "UFD", 3) != 0 || suffix[11] != SUFFIX_LENGTH)
    {
        free(data);
        return fail_file_suffix;
    }

    for (i = 0; i < size - 4; i++)
    {
        crc ^= data[i];
        for (bit = 0; bit < 8; bit++)
            crc = (crc >> 1) ^ (crc & 1 ? 0xEDB88320UL : 0);
    }
    if (crc != (unsigned long)(little16(suffix + 12) | (unsigned long)little16(suffix + 14) << 16))
    {
        free(data);
        return fail_file_crc;
    }

    *image = data;
    *length = size;
    return success;
}

void *libdfu_start(dfu_callback callback)
{
    struct dfu_instance *inst = calloc(1, sizeof(struct dfu_instance));
    inst->callback = callback;
    inst->fd = -1;
    return inst;
}

int libdfu_connect(struct dfu_instance *inst, const char *path, int transport)
{
    if (transport != 1 && transport != 2)
        return fail_no_transport;
    inst->fd = open(path, O_RDWR | O_NOCTTY);
    if (inst->fd < 0)
        return fail_com_open;
    inst->callback(dfu_event_connected, dfu_operation_idle, 0, 0, 0, success);
    return success;
}

int libdfu_enter_dfu_mode(struct dfu_instance *inst)
{
    if (inst->fd < 0)
        return fail_com_none;
    inst->callback(dfu_event_started, dfu_operation_reconfigure, 0, 0, 0, success);
    inst->callback(dfu_event_complete, dfu_operation_reconfigure, 0, 0, 100, success);
    return success;
}

static void *download(void *arg)
{
    struct dfu_instance *inst = arg;
    long done = 0, block;
    int result = success;

    inst->callback(dfu_event_started, dfu_operation_download, 0, inst->length, 0, success);
    while (done < inst->length)
    {
        if (inst->abort)
        {
            result = aborted;
            break;
        }
        block = inst->length - done < BLOCK_SIZE ? inst->length - done : BLOCK_SIZE;
        if (write(inst->fd, inst->image + done, block) != block)
        {
            result = fail_com_fail;
            break;
        }
        done += block;
        usleep(BLOCK_MICROSECONDS);
        inst->callback(dfu_event_in_progress, dfu_operation_download, done, inst->length,
                       100.0f * done / inst->length, success);
    }
    inst->callback(dfu_event_complete, dfu_operation_download, done, inst->length,
                   100.0f * done / inst->length, result);
    return NULL;
}

/* Waits for a download thread that has been started and not yet joined. */
static void join_download(struct dfu_instance *inst)
{
    if (!inst->downloading)
        return;
    pthread_join(inst->thread, NULL);
    inst->downloading = 0;
    free(inst->image);
    inst->image = NULL;
}

int libdfu_start_download(struct dfu_instance *inst, const char *filename)
{
    int result;

    if (inst->fd < 0)
        return fail_com_none;
    join_download(inst);
    result = read_dfu_file(filename, &inst->image, &inst->length);
    if (result != success)
        return result;
    inst->abort = 0;
    inst->downloading = 1;
    pthread_create(&inst->thread, NULL, download, inst);
    return success;
}

int libdfu_abort(struct dfu_instance *inst)
{
    inst->abort = 1;
    return success;
}

void libdfu_disconnect(struct dfu_instance *inst)
{
    join_download(inst);
    if (inst->fd < 0)
        return;
    close(inst->fd);
    inst->fd = -1;
    inst->callback(dfu_event_disconnected, dfu_operation_idle, 0, 0, 0, success);
}

int libdfu_exit(struct dfu_instance *inst)
{
    inst->abort = 1;
    join_download(inst);
    if (inst->fd >= 0)
        close(inst->fd);
    free(inst);
    return success;
}

int libdfu_get_file_info(const char *file, char *comment, unsigned short *vendor,
                         unsigned short *product, unsigned short *device)
{
    unsigned char *image, *suffix;
    long length, i;
    int result = read_dfu_file(file, &image, &length);

    if (result != success)
        return result;
    for (i = 0; i < 255 && i < length - SUFFIX_LENGTH && image[i] >= 0x20 && image[i] < 0x7F; i++)
        comment[i] = (char)image[i];
    comment[i] = '\0';
    suffix = image + length - SUFFIX_LENGTH;
    *device = little16(suffix);
    *product = little16(suffix + 2);
    *vendor = little16(suffix + 4);
    free(image);
    return success;
}
