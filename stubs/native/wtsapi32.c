/* STAND-IN for Windows terminal services (Wtsapi32.dll), which Linux lacks.
 * Session part: WTSQuerySessionInformation(WTSClientProtocolType) answers from the environment
 * variable SERVERVD_SESSION_PROTOCOL (1 ICA, 2 RDP; unset: a console session, 0).
 * Channel part: a virtual channel is a TCP connection to the client driver stand-in on 127.0.0.1,
 * at the port in SERVERVD_CLIENT_PORT (default 47400). Messages on the socket carry a 4-byte
 * little-endian length prefix; the first names the channel, and the client answers with one
 * message when it offers the channel or closes the connection when it does not. Reads hand each
 * client message over as an RDP dynamic channel does: in chunks of at most 1600 data bytes, each
 * behind the 8-byte CHANNEL_PDU_HEADER (little-endian length, flags FIRST=1 / LAST=2), one chunk a
 * read; a read that times out fails with ERROR_IO_PENDING. The last error goes through errno, which
 * Mono hands to Marshal.GetLastWin32Error. */
#include <arpa/inet.h>
#include <errno.h>
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define WTSClientProtocolType 16
#define CHUNK_LENGTH 1600
#define CHANNEL_FLAG_FIRST 1
#define CHANNEL_FLAG_LAST 2
#define ERROR_IO_PENDING 997

typedef struct {
    int fd;
    unsigned char *message; /* the client message being handed over in chunks */
    uint32_t length, offset;
} channel;

int WTSQuerySessionInformation(void *server, int session, int info_class, char **buffer, uint32_t *bytes)
{
    if (info_class != WTSClientProtocolType) {
        errno = EINVAL;
        return 0;
    }
    const char *protocol = getenv("SERVERVD_SESSION_PROTOCOL");
    uint16_t *value = malloc(sizeof(uint16_t));
    *value = protocol ? (uint16_t) atoi(protocol) : 0;
    *buffer = (char *) value;
    *bytes = sizeof(uint16_t);
    errno = 0;
    return 1;
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}

static int send_all(int fd, const void *data, size_t length)
{
    for (size_t done = 0; done < length;) {
        ssize_t n = send(fd, (const char *) data + done, length - done, MSG_NOSIGNAL);
        if (n <= 0)
            return 0;
        done += n;
    }
    return 1;
}

static int recv_all(int fd, void *data, size_t length)
{
    for (size_t done = 0; done < length;) {
        ssize_t n = recv(fd, (char *) data + done, length - done, 0);
        if (n <= 0) {
            if (n == 0)
                errno = ECONNRESET;
            return 0;
        }
        done += n;
    }
    return 1;
}

static int send_message(int fd, const void *data, uint32_t length)
{
    uint32_t prefix = length; /* little-endian on the machines this runs on */
    return send_all(fd, &prefix, 4) && send_all(fd, data, length);
}

/* Reads one length-prefixed message into a new buffer; NULL when the client has gone. */
static unsigned char *recv_message(int fd, uint32_t *length)
{
    if (!recv_all(fd, length, 4))
        return NULL;
    unsigned char *data = malloc(*length ? *length : 1);
    if (!recv_all(fd, data, *length)) {
        free(data);
        return NULL;
    }
    return data;
}

void *WTSVirtualChannelOpenEx(int session, const char *name, int flags)
{
    const char *port = getenv("SERVERVD_CLIENT_PORT");
    struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons(port ? atoi(port) : 47400) };
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    uint32_t length;
    unsigned char *accepted = NULL;
    if (fd >= 0 && connect(fd, (struct sockaddr *) &addr, sizeof addr) == 0
        && send_message(fd, name, strlen(name)))
        accepted = recv_message(fd, &length);
    if (!accepted) {
        int error = errno ? errno : ECONNREFUSED;
        if (fd >= 0)
            close(fd);
        errno = error;
        return NULL;
    }
    free(accepted);
    channel *ch = calloc(1, sizeof(channel));
    ch->fd = fd;
    errno = 0;
    return ch;
}

void *WTSVirtualChannelOpen(void *server, int session, const char *name)
{
    return WTSVirtualChannelOpenEx(session, name, 0);
}

int WTSVirtualChannelWrite(channel *ch, const unsigned char *buffer, int length, int *written)
{
    *written = 0;
    if (!send_message(ch->fd, buffer, length))
        return 0;
    *written = length;
    errno = 0;
    return 1;
}

int WTSVirtualChannelRead(channel *ch, uint32_t timeout, unsigned char *buffer, uint32_t length, int *read)
{
    *read = 0;
    if (!ch->message) {
        struct pollfd p = { .fd = ch->fd, .events = POLLIN };
        int ready;
        do
            ready = poll(&p, 1, timeout == 0xFFFFFFFF ? -1 : (int) timeout);
        while (ready < 0 && errno == EINTR);
        if (ready <= 0) {
            errno = ready == 0 ? ERROR_IO_PENDING : errno;
            return 0;
        }
        ch->message = recv_message(ch->fd, &ch->length);
        ch->offset = 0;
        if (!ch->message)
            return 0;
    }
    uint32_t flags = ch->offset == 0 ? CHANNEL_FLAG_FIRST : 0;
    uint32_t chunk = ch->length - ch->offset;
    if (chunk > CHUNK_LENGTH)
        chunk = CHUNK_LENGTH;
    if (chunk + 8 > length) {
        errno = ENOBUFS;
        return 0;
    }
    if (ch->offset + chunk == ch->length)
        flags |= CHANNEL_FLAG_LAST;
    memcpy(buffer, &chunk, 4);
    memcpy(buffer + 4, &flags, 4);
    memcpy(buffer + 8, ch->message + ch->offset, chunk);
    ch->offset += chunk;
    *read = chunk + 8;
    if (flags & CHANNEL_FLAG_LAST) {
        free(ch->message);
        ch->message = NULL;
    }
    errno = 0;
    return 1;
}

int WTSVirtualChannelClose(channel *ch)
{
    close(ch->fd);
    free(ch->message);
    free(ch);
    errno = 0;
    return 1;
}
