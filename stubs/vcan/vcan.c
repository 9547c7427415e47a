/*
 * Stand-in for Linux' SocketCAN raw sockets, one CAN bus and the RFID tasters on it, all
 * in-process, for machines whose kernel has no CAN and that have no adapter or device.
 * Built as stubs/lib/libc.so: SocketCan's P/Invoke calls to "libc" land here when
 * LD_LIBRARY_PATH includes stubs/lib. It defines exactly the functions SocketCan calls.
 *
 *   VCAN_IFACE    the bus' interface name (default can0); any other name has index 0
 *   VCAN_DEVICES  the devices' ids as the flasher's -i takes them, e.g. 291,5x (default 291)
 *   VCAN_CARD     hex bytes of a Mifare card that every device reads every 3 s, e.g. 04A1B2C3
 *
 * A device takes a host frame whose target id (payload bytes 0-3) is its id or 0 and behaves as
 * the project's code expects of a real one: status every 500 ms, version when a host joins the bus
 * and after each mode change, update mode enter/leave, options, and the flash CRC computed from what it is sent.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/time.h>
#include <time.h>

#define PF_CAN 29
#define SOL_SOCKET 1
#define SO_RCVTIMEO 20
#define CAN_EFF_FLAG 0x80000000u
#define FIRST_FD 1000
#define MAX_SOCKETS 16
#define QUEUE_SIZE 1024
#define MAX_DEVICES 32

struct can_frame { uint32_t can_id; uint8_t can_dlc; uint8_t pad[3]; uint8_t data[8]; };
struct sockaddr_can { uint16_t can_family; int can_ifindex; uint8_t can_addr[16]; };

struct vsocket {
    int open, bound;
    struct timeval timeout;
    struct can_frame queue[QUEUE_SIZE];
    unsigned head, count;
};

struct device {
    uint32_t id; /* bit 31 for extended, as the project writes it */
    uint16_t flashing, mode, options;
    uint32_t crc;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t arrived = PTHREAD_COND_INITIALIZER;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static struct vsocket sockets[MAX_SOCKETS];
static struct device devices[MAX_DEVICES];
static int device_count;
static uint8_t card[7];
static int card_length;

enum { cmdFirmwareUpdateEnter = 2, cmdBootloaderUpdateEnter = 3, cmdUpdateLeave = 4,
       cmdSetOptions = 7, cmdVerifyCrc = 8, cmdGetOptions = 9 };

static uint32_t crc_step(uint32_t crc, uint8_t b)
{
    crc ^= b;
    for (int k = 0; k < 8; k++)
        crc = (crc & 1) ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
    return crc;
}

static uint16_t u16(const uint8_t *p) { return (uint16_t)(p[0] | p[1] << 8); }
static uint32_t u32(const uint8_t *p) { return (uint32_t)u16(p) | (uint32_t)u16(p + 2) << 16; }
static void put16(uint8_t *p, uint16_t v) { p[0] = (uint8_t)v; p[1] = (uint8_t)(v >> 8); }
static void put32(uint8_t *p, uint32_t v) { put16(p, (uint16_t)v); put16(p + 2, (uint16_t)(v >> 16)); }

/* Puts a frame from a device on the bus: every bound socket receives it. Called with the lock held. */
static void device_send(const struct device *dev, const uint8_t *data, int length)
{
    struct can_frame f;
    memset(&f, 0, sizeof f);
    f.can_id = (dev->id & CAN_EFF_FLAG) ? dev->id : dev->id & 0x7FF;
    f.can_dlc = (uint8_t)length;
    memcpy(f.data, data, length);
    for (int i = 0; i < MAX_SOCKETS; i++) {
        struct vsocket *s = &sockets[i];
        if (!s->open || !s->bound)
            continue;
        if (s->count == QUEUE_SIZE) {
            s->head = (s->head + 1) % QUEUE_SIZE;
            s->count--;
        }
        s->queue[(s->head + s->count++) % QUEUE_SIZE] = f;
    }
    pthread_cond_broadcast(&arrived);
}

static void send_status(const struct device *dev)
{
    uint8_t d[8] = { 0x01, 0x00 };
    put16(d + 2, dev->flashing);
    put16(d + 4, dev->mode);
    put16(d + 6, 1); /* project id */
    device_send(dev, d, 8);
}

static void send_version(const struct device *dev)
{
    uint8_t d[8] = { 0x02, 0x00 };
    put16(d + 2, 100); /* bootloader */
    put16(d + 4, dev->mode == 1 ? 101 : 0); /* firmware */
    put16(d + 6, 1); /* hardware */
    device_send(dev, d, 8);
}

static void set_mode(struct device *dev, uint16_t flashing, uint16_t mode)
{
    int changed = dev->mode != mode;
    dev->flashing = flashing;
    dev->mode = mode;
    send_status(dev);
    if (changed)
        send_version(dev);
}

/* A frame from the host reaches every device it is meant for. Called with the lock held. */
static void host_frame(const struct can_frame *f)
{
    if (f->can_id & 0xE0000000u || f->can_dlc < 4)
        return;
    for (int i = 0; i < device_count; i++) {
        struct device *dev = &devices[i];
        uint32_t target = u32(f->data);
        if (target != 0 && target != dev->id)
            continue;
        if (f->can_id == 0x706 && f->can_dlc >= 8) {
            dev->crc = u32(f->data + 4);
        } else if (f->can_id == 0x707 && f->can_dlc >= 8) {
            uint32_t crc = ~dev->crc;
            crc = crc_step(crc, f->data[7]);
            crc = crc_step(crc, f->data[6]);
            crc = crc_step(crc, f->data[4]);
            crc = crc_step(crc, f->data[5]);
            dev->crc = ~crc;
        } else if (f->can_id == 0x700 && f->can_dlc >= 5) {
            uint8_t d[8] = { 0 };
            switch (f->data[4]) {
            case cmdFirmwareUpdateEnter: set_mode(dev, 1, 1); break;
            case cmdBootloaderUpdateEnter: set_mode(dev, 1, 0); break;
            case cmdUpdateLeave: set_mode(dev, 0, 1); break;
            case cmdSetOptions:
                if (f->can_dlc >= 7)
                    dev->options = u16(f->data + 5);
                break;
            case cmdGetOptions:
                d[0] = 0x05;
                put16(d + 2, dev->options);
                device_send(dev, d, 4);
                break;
            case cmdVerifyCrc:
                if (f->can_dlc >= 8) {
                    d[0] = 0x01;
                    d[1] = 0x01;
                    put16(d + 2, u16(f->data + 6));
                    put32(d + 4, dev->crc);
                    device_send(dev, d, 8);
                }
                break;
            }
        }
    }
}

static void *devices_thread(void *arg)
{
    (void)arg;
    for (unsigned tick = 1;; tick++) {
        struct timespec t = { 0, 100 * 1000 * 1000 };
        nanosleep(&t, NULL);
        pthread_mutex_lock(&lock);
        for (int i = 0; i < device_count; i++) {
            if (tick % 5 == 0)
                send_status(&devices[i]);
            if (card_length > 0 && tick % 30 == 0) {
                uint8_t d[8] = { 0x20 };
                for (int k = 0; k < card_length; k++)
                    d[1 + k] = card[card_length - 1 - k];
                device_send(&devices[i], d, 1 + card_length);
            }
        }
        pthread_mutex_unlock(&lock);
    }
    return NULL;
}

static void start_bus(void)
{
    const char *ids = getenv("VCAN_DEVICES");
    const char *hex = getenv("VCAN_CARD");
    for (const char *p = (ids && *ids) ? ids : "291"; *p && device_count < MAX_DEVICES;) {
        char *end;
        unsigned long id = strtoul(p, &end, 10);
        if (end == p)
            break;
        if (*end == 'x' || *end == 'X') {
            id |= CAN_EFF_FLAG;
            end++;
        }
        devices[device_count].id = (uint32_t)id;
        devices[device_count].mode = 1;
        device_count++;
        p = *end == ',' ? end + 1 : end;
    }
    for (; hex && hex[0] && hex[1] && card_length < (int)sizeof card; hex += 2) {
        char byte[3] = { hex[0], hex[1], 0 };
        card[card_length++] = (uint8_t)strtoul(byte, NULL, 16);
    }
    pthread_t thread;
    pthread_create(&thread, NULL, devices_thread, NULL);
    pthread_detach(thread);
}

static struct vsocket *find(int fd)
{
    if (fd < FIRST_FD || fd >= FIRST_FD + MAX_SOCKETS || !sockets[fd - FIRST_FD].open) {
        errno = EBADF;
        return NULL;
    }
    return &sockets[fd - FIRST_FD];
}

int socket(int domain, int type, int protocol)
{
    (void)type;
    (void)protocol;
    if (domain != PF_CAN) {
        errno = EAFNOSUPPORT;
        return -1;
    }
    pthread_once(&once, start_bus);
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_SOCKETS; i++) {
        if (!sockets[i].open) {
            memset(&sockets[i], 0, sizeof sockets[i]);
            sockets[i].open = 1;
            pthread_mutex_unlock(&lock);
            return FIRST_FD + i;
        }
    }
    pthread_mutex_unlock(&lock);
    errno = EMFILE;
    return -1;
}

unsigned int if_nametoindex(const char *name)
{
    const char *iface = getenv("VCAN_IFACE");
    if (name && strcmp(name, (iface && *iface) ? iface : "can0") == 0)
        return 1;
    errno = ENODEV;
    return 0;
}

int bind(int fd, const struct sockaddr_can *addr, unsigned int length)
{
    pthread_mutex_lock(&lock);
    struct vsocket *s = find(fd);
    int result = -1;
    if (s && (length < sizeof(struct sockaddr_can) - 16 || addr->can_family != PF_CAN || addr->can_ifindex != 1))
        errno = ENODEV;
    else if (s) {
        /* The devices announce their versions to a host that joins the bus. */
        s->bound = 1;
        for (int i = 0; i < device_count; i++)
            send_version(&devices[i]);
        result = 0;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int setsockopt(int fd, int level, int name, const void *value, unsigned int length)
{
    pthread_mutex_lock(&lock);
    struct vsocket *s = find(fd);
    if (s && level == SOL_SOCKET && name == SO_RCVTIMEO && length >= sizeof(struct timeval))
        memcpy(&s->timeout, value, sizeof(struct timeval));
    pthread_mutex_unlock(&lock);
    return s ? 0 : -1;
}

long read(int fd, void *buffer, unsigned long length)
{
    struct timespec until;
    pthread_mutex_lock(&lock);
    struct vsocket *s = find(fd);
    if (s) {
        clock_gettime(CLOCK_REALTIME, &until);
        until.tv_sec += s->timeout.tv_sec;
        until.tv_nsec += s->timeout.tv_usec * 1000;
        if (until.tv_nsec >= 1000000000) {
            until.tv_sec++;
            until.tv_nsec -= 1000000000;
        }
    }
    int timed = s && (s->timeout.tv_sec || s->timeout.tv_usec);
    while (s && s->open && s->count == 0) {
        if (!timed)
            pthread_cond_wait(&arrived, &lock);
        else if (pthread_cond_timedwait(&arrived, &lock, &until) == ETIMEDOUT)
            break;
    }
    long result = -1;
    if (s && s->open && s->count > 0 && length >= sizeof(struct can_frame)) {
        memcpy(buffer, &s->queue[s->head], sizeof(struct can_frame));
        s->head = (s->head + 1) % QUEUE_SIZE;
        s->count--;
        result = sizeof(struct can_frame);
    } else if (s)
        errno = s->open && s->count == 0 ? EAGAIN : EINVAL;
    pthread_mutex_unlock(&lock);
    return result;
}

long write(int fd, const void *buffer, unsigned long length)
{
    pthread_mutex_lock(&lock);
    struct vsocket *s = find(fd);
    long result = -1;
    if (s && !s->bound)
        errno = EDESTADDRREQ;
    else if (s && length != sizeof(struct can_frame))
        errno = EINVAL;
    else if (s) {
        host_frame((const struct can_frame *)buffer);
        result = (long)length;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int close(int fd)
{
    pthread_mutex_lock(&lock);
    struct vsocket *s = find(fd);
    if (s)
        s->open = 0;
    pthread_cond_broadcast(&arrived);
    pthread_mutex_unlock(&lock);
    return s ? 0 : -1;
}
