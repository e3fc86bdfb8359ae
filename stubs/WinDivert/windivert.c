/*
 * Stand-in for WinDivert (the Windows packet driver and its WinDivert.dll), which Linux lacks.
 * Built as WinDivert.dll.so, the file .NET on Linux loads for the library name "WinDivert.dll".
 * It exports the seven calls WinDivertWrapperCommon makes, with the 24-byte address structure,
 * and does their work on NFQUEUE queue 0, to which the client namespace's mangle OUTPUT rule
 * sends every outbound IPv4 packet that does not carry MARK:
 *  - a queued packet goes to the first open handle, in opening order, whose filter matches it,
 *    and the kernel's copy is dropped; a packet no filter matches is accepted unchanged;
 *  - WinDivertSend offers a packet to the handles opened after the sender whose filter matches
 *    it, the first taking it; when none does, it goes to the kernel through a raw socket with
 *    MARK, so the queue rule lets it pass and the kernel delivers it.
 */
#include <arpa/inet.h>
#include <errno.h>
#include <linux/netfilter.h>
#include <net/if.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>
#include <libnetfilter_queue/libnetfilter_queue.h>

#define EXPORT __attribute__((visibility("default")))
#define MARK 0x1
#define QUEUE_NUM 0
#define FLAG_INBOUND 0x01
#define FLAG_LOOPBACK 0x02

typedef struct {
    int64_t Timestamp;
    uint32_t IfIdx;
    uint32_t SubIfIdx;
    uint8_t Flags;
    uint8_t Reserved[7];
} DIVERT_ADDRESS;

/* ---- Filter language ---- */

enum { T_OUTBOUND, T_INBOUND, T_IP, T_TCP, T_UDP, T_IP_SRC, T_IP_DST, T_TCP_SRC, T_TCP_DST, T_UDP_SRC, T_UDP_DST };
enum { OP_EQ, OP_NE, OP_LT, OP_GT, OP_LE, OP_GE };
static const char *FIELDS[] = { "outbound", "inbound", "ip", "tcp", "udp", "ip.SrcAddr", "ip.DstAddr",
                                "tcp.SrcPort", "tcp.DstPort", "udp.SrcPort", "udp.DstPort" };

typedef struct node {
    int kind; /* 0 test, 1 and, 2 or */
    int field, op;
    uint32_t value;
    struct node *left, *right;
} node_t;

typedef struct {
    int ipv4, tcp, udp, inbound;
    uint32_t src, dst;
    uint16_t sport, dport;
} info_t;

static const char *skip(const char *s) { while (*s == ' ' || *s == '\t') s++; return s; }

static node_t *new_node(int kind, node_t *left, node_t *right)
{
    node_t *n = calloc(1, sizeof(node_t));
    n->kind = kind; n->left = left; n->right = right;
    return n;
}

static void free_node(node_t *n)
{
    if (!n) return;
    free_node(n->left); free_node(n->right); free(n);
}

static node_t *parse_or(const char **s);

static int parse_value(const char **s, uint32_t *value)
{
    const char *p = skip(*s);
    unsigned long part[4];
    int parts = 0;
    char *end;
    if (*p < '0' || *p > '9') return 0;
    for (;;) {
        part[parts++] = strtoul(p, &end, 10);
        p = end;
        if (*p != '.' || parts == 4) break;
        p++;
        if (*p < '0' || *p > '9') return 0;
    }
    if (parts == 1) *value = (uint32_t)part[0];
    else if (parts == 4 && part[0] < 256 && part[1] < 256 && part[2] < 256 && part[3] < 256)
        *value = (uint32_t)(part[0] << 24 | part[1] << 16 | part[2] << 8 | part[3]);
    else return 0;
    *s = p;
    return 1;
}

static node_t *parse_test(const char **s)
{
    const char *p = skip(*s);
    int field = -1, op;
    size_t best = 0;
    if (*p == '(') {
        p++;
        node_t *n = parse_or(&p);
        p = skip(p);
        if (!n || *p != ')') { free_node(n); return NULL; }
        *s = p + 1;
        return n;
    }
    for (int i = 0; i < (int)(sizeof FIELDS / sizeof *FIELDS); i++) {
        size_t len = strlen(FIELDS[i]);
        char next = p[len];
        if (strncmp(p, FIELDS[i], len) == 0 && len > best &&
            !((next >= 'a' && next <= 'z') || (next >= 'A' && next <= 'Z') || next == '.')) {
            field = i; best = len;
        }
    }
    if (field < 0) return NULL;
    p += best;
    node_t *n = new_node(0, NULL, NULL);
    n->field = field;
    if (field <= T_UDP) { *s = p; return n; }
    p = skip(p);
    if (strncmp(p, "==", 2) == 0) op = OP_EQ;
    else if (strncmp(p, "!=", 2) == 0) op = OP_NE;
    else if (strncmp(p, "<=", 2) == 0) op = OP_LE;
    else if (strncmp(p, ">=", 2) == 0) op = OP_GE;
    else if (*p == '<') op = OP_LT;
    else if (*p == '>') op = OP_GT;
    else { free(n); return NULL; }
    p += (op == OP_LT || op == OP_GT) ? 1 : 2;
    n->op = op;
    if (!parse_value(&p, &n->value)) { free(n); return NULL; }
    *s = p;
    return n;
}

static node_t *parse_and(const char **s)
{
    node_t *left = parse_test(s);
    while (left) {
        const char *p = skip(*s);
        if (strncmp(p, "&&", 2) != 0) break;
        *s = p + 2;
        node_t *right = parse_test(s);
        if (!right) { free_node(left); return NULL; }
        left = new_node(1, left, right);
    }
    return left;
}

static node_t *parse_or(const char **s)
{
    node_t *left = parse_and(s);
    while (left) {
        const char *p = skip(*s);
        if (strncmp(p, "||", 2) != 0) break;
        *s = p + 2;
        node_t *right = parse_and(s);
        if (!right) { free_node(left); return NULL; }
        left = new_node(2, left, right);
    }
    return left;
}

static node_t *parse_filter(const char *filter)
{
    const char *p = filter;
    node_t *n = parse_or(&p);
    if (n && *skip(p) != '\0') { free_node(n); n = NULL; }
    return n;
}

static int compare(int op, uint32_t a, uint32_t b)
{
    switch (op) {
    case OP_EQ: return a == b;
    case OP_NE: return a != b;
    case OP_LT: return a < b;
    case OP_GT: return a > b;
    case OP_LE: return a <= b;
    default: return a >= b;
    }
}

/* A test on a header the packet lacks is false. */
static int eval(const node_t *n, const info_t *in)
{
    if (n->kind == 1) return eval(n->left, in) && eval(n->right, in);
    if (n->kind == 2) return eval(n->left, in) || eval(n->right, in);
    switch (n->field) {
    case T_OUTBOUND: return !in->inbound;
    case T_INBOUND: return in->inbound;
    case T_IP: return in->ipv4;
    case T_TCP: return in->tcp;
    case T_UDP: return in->udp;
    case T_IP_SRC: return in->ipv4 && compare(n->op, in->src, n->value);
    case T_IP_DST: return in->ipv4 && compare(n->op, in->dst, n->value);
    case T_TCP_SRC: return in->tcp && compare(n->op, in->sport, n->value);
    case T_TCP_DST: return in->tcp && compare(n->op, in->dport, n->value);
    case T_UDP_SRC: return in->udp && compare(n->op, in->sport, n->value);
    default: return in->udp && compare(n->op, in->dport, n->value);
    }
}

/* ---- Parsing and checksums ---- */

EXPORT int WinDivertHelperParsePacket(void *pPacket, uint32_t packetLen, void **ppIpHdr, void **ppIpv6Hdr,
    void **ppIcmpHdr, void **ppIcmpv6Hdr, void **ppTcpHdr, void **ppUdpHdr, void **ppData, uint32_t *pDataLen)
{
    uint8_t *p = pPacket, *transport = NULL, *data = NULL;
    uint8_t *ip = NULL, *ipv6 = NULL, *icmp = NULL, *icmpv6 = NULL, *tcp = NULL, *udp = NULL;
    uint32_t total = 0, header = 0, proto = 0;
    int ok = 0;
    if (packetLen >= 20 && (p[0] >> 4) == 4) {
        header = (p[0] & 0x0f) * 4u;
        total = (uint32_t)p[2] << 8 | p[3];
        if (header >= 20 && total >= header && total <= packetLen) {
            ip = p; ok = 1; proto = p[9];
            /* Only the first fragment carries the transport header. */
            if ((((uint32_t)p[6] << 8 | p[7]) & 0x1fff) == 0) transport = p + header;
        }
    } else if (packetLen >= 40 && (p[0] >> 4) == 6) {
        header = 40;
        total = 40 + ((uint32_t)p[4] << 8 | p[5]);
        if (total <= packetLen) { ipv6 = p; ok = 1; proto = p[6]; transport = p + header; }
    }
    if (transport) {
        uint32_t left = total - (uint32_t)(transport - p), size = 0;
        if (proto == 6 && left >= 20 && (size = (transport[12] >> 4) * 4u) >= 20 && size <= left) tcp = transport;
        else if (proto == 17 && left >= 8) { udp = transport; size = 8; }
        else if (proto == 1 && ip && left >= 8) { icmp = transport; size = 8; }
        else if (proto == 58 && ipv6 && left >= 8) { icmpv6 = transport; size = 8; }
        else size = 0;
        data = transport + size;
        if (data == p + total) data = NULL;
    }
    if (ppIpHdr) *ppIpHdr = ip;
    if (ppIpv6Hdr) *ppIpv6Hdr = ipv6;
    if (ppIcmpHdr) *ppIcmpHdr = icmp;
    if (ppIcmpv6Hdr) *ppIcmpv6Hdr = icmpv6;
    if (ppTcpHdr) *ppTcpHdr = tcp;
    if (ppUdpHdr) *ppUdpHdr = udp;
    if (ppData) *ppData = data;
    if (pDataLen) *pDataLen = data ? (uint32_t)(p + total - data) : 0;
    return ok;
}

static uint32_t sum16(const uint8_t *p, uint32_t len, uint32_t sum)
{
    for (; len > 1; p += 2, len -= 2) sum += (uint32_t)p[0] << 8 | p[1];
    if (len) sum += (uint32_t)p[0] << 8;
    return sum;
}

static uint16_t fold(uint32_t sum)
{
    while (sum >> 16) sum = (sum & 0xffff) + (sum >> 16);
    return (uint16_t)~sum;
}

static void put16(uint8_t *p, uint16_t v) { p[0] = v >> 8; p[1] = v & 0xff; }

EXPORT int WinDivertHelperCalcChecksums(void *pPacket, uint32_t packetLen, void *pAddr, uint32_t flags)
{
    uint8_t *p = pPacket, *tcp, *udp;
    (void)pAddr; (void)flags;
    if (!WinDivertHelperParsePacket(pPacket, packetLen, NULL, NULL, NULL, NULL, (void **)&tcp, (void **)&udp, NULL, NULL) ||
        (p[0] >> 4) != 4)
        return 0;
    uint32_t header = (p[0] & 0x0f) * 4u, total = (uint32_t)p[2] << 8 | p[3];
    put16(p + 10, 0);
    put16(p + 10, fold(sum16(p, header, 0)));
    uint8_t *transport = tcp ? tcp : udp;
    if (transport) {
        uint32_t length = total - header;
        uint8_t *check = transport + (tcp ? 16 : 6);
        put16(check, 0);
        uint32_t sum = sum16(p + 12, 8, 0) + p[9] + length;
        uint16_t value = fold(sum16(transport, length, sum));
        put16(check, (udp && value == 0) ? 0xffff : value);
    }
    return 1;
}

/* ---- Handles and the queue ---- */

typedef struct packet {
    struct packet *next;
    DIVERT_ADDRESS addr;
    uint32_t len;
    uint8_t data[];
} packet_t;

typedef struct handle {
    node_t *filter;
    unsigned long order;
    int closed;
    packet_t *head, *tail;
    pthread_cond_t cond;
    struct handle *next;
} handle_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;     /* the handles and their packets */
static pthread_mutex_t queue_lock = PTHREAD_MUTEX_INITIALIZER; /* binding and unbinding */
static handle_t *handles;
static unsigned long next_order;
static struct nfq_handle *nfq;
static struct nfq_q_handle *queue;
static pthread_t queue_thread;
static volatile int stopping;
static int raw_fd = -1;
static unsigned int loopback_index;

static void info_of(const uint8_t *p, uint32_t len, int inbound, info_t *in)
{
    uint8_t *tcp, *udp, *ip;
    memset(in, 0, sizeof *in);
    in->inbound = inbound;
    WinDivertHelperParsePacket((void *)p, len, (void **)&ip, NULL, NULL, NULL, (void **)&tcp, (void **)&udp, NULL, NULL);
    if (ip) {
        in->ipv4 = 1;
        in->src = ntohl(*(uint32_t *)(ip + 12));
        in->dst = ntohl(*(uint32_t *)(ip + 16));
    }
    uint8_t *transport = tcp ? tcp : udp;
    if (transport) {
        in->tcp = tcp != NULL; in->udp = udp != NULL;
        in->sport = (uint16_t)(transport[0] << 8 | transport[1]);
        in->dport = (uint16_t)(transport[2] << 8 | transport[3]);
    }
}

/* The first open handle after order `after` whose filter matches; the caller holds lock. */
static handle_t *match(unsigned long after, int any, const info_t *in)
{
    for (handle_t *h = handles; h; h = h->next)
        if ((any || h->order > after) && !h->closed && eval(h->filter, in)) return h;
    return NULL;
}

static void enqueue(handle_t *h, const uint8_t *data, uint32_t len, const DIVERT_ADDRESS *addr)
{
    packet_t *pk = malloc(sizeof(packet_t) + len);
    pk->next = NULL; pk->addr = *addr; pk->len = len;
    memcpy(pk->data, data, len);
    if (h->tail) h->tail->next = pk; else h->head = pk;
    h->tail = pk;
    pthread_cond_signal(&h->cond);
}

static int on_packet(struct nfq_q_handle *qh, struct nfgenmsg *msg, struct nfq_data *nfa, void *unused)
{
    struct nfqnl_msg_packet_hdr *ph = nfq_get_msg_packet_hdr(nfa);
    unsigned char *payload;
    int len = nfq_get_payload(nfa, &payload);
    DIVERT_ADDRESS addr = { 0 };
    info_t in;
    handle_t *h = NULL;
    (void)msg; (void)unused;
    addr.IfIdx = nfq_get_outdev(nfa);
    addr.Flags = addr.IfIdx == loopback_index ? FLAG_LOOPBACK : 0;
    if (len > 0) {
        info_of(payload, (uint32_t)len, 0, &in);
        pthread_mutex_lock(&lock);
        if ((h = match(0, 1, &in))) enqueue(h, payload, (uint32_t)len, &addr);
        pthread_mutex_unlock(&lock);
    }
    return nfq_set_verdict(qh, ntohl(ph->packet_id), h ? NF_DROP : NF_ACCEPT, 0, NULL);
}

static void *queue_loop(void *unused)
{
    static char buffer[0x30000];
    int fd = nfq_fd(nfq);
    struct pollfd pfd = { fd, POLLIN, 0 };
    (void)unused;
    while (!stopping) {
        if (poll(&pfd, 1, 100) <= 0) continue;
        int rv = recv(fd, buffer, sizeof buffer, 0);
        if (rv > 0) nfq_handle_packet(nfq, buffer, rv);
    }
    return NULL;
}

static int start_queue(void)
{
    int mark = MARK;
    loopback_index = if_nametoindex("lo");
    raw_fd = socket(AF_INET, SOCK_RAW, IPPROTO_RAW);
    if (raw_fd < 0 || setsockopt(raw_fd, SOL_SOCKET, SO_MARK, &mark, sizeof mark) < 0) goto fail;
    if (!(nfq = nfq_open())) goto fail;
    nfq_unbind_pf(nfq, AF_INET);
    if (nfq_bind_pf(nfq, AF_INET) < 0 || !(queue = nfq_create_queue(nfq, QUEUE_NUM, on_packet, NULL)) ||
        nfq_set_mode(queue, NFQNL_COPY_PACKET, 0xffff) < 0)
        goto fail;
    /* A full queue lets packets through rather than dropping them. */
    nfq_set_queue_flags(queue, NFQA_CFG_F_FAIL_OPEN, NFQA_CFG_F_FAIL_OPEN);
    nfnl_rcvbufsiz(nfq_nfnlh(nfq), 8 * 1024 * 1024);
    stopping = 0;
    if (pthread_create(&queue_thread, NULL, queue_loop, NULL) != 0) goto fail;
    return 1;
fail:
    if (queue) nfq_destroy_queue(queue);
    if (nfq) nfq_close(nfq);
    if (raw_fd >= 0) close(raw_fd);
    queue = NULL; nfq = NULL; raw_fd = -1;
    return 0;
}

static void stop_queue(void)
{
    stopping = 1;
    pthread_join(queue_thread, NULL);
    nfq_destroy_queue(queue);
    nfq_close(nfq);
    close(raw_fd);
    queue = NULL; nfq = NULL; raw_fd = -1;
}

EXPORT void *WinDivertOpen(const char *filter, int layer, int16_t priority, uint64_t flags)
{
    node_t *n = parse_filter(filter);
    (void)layer; (void)priority; (void)flags;
    if (!n) { errno = EINVAL; return (void *)-1; }
    pthread_mutex_lock(&queue_lock);
    if (!nfq && !start_queue()) {
        pthread_mutex_unlock(&queue_lock);
        free_node(n);
        errno = EACCES;
        return (void *)-1;
    }
    handle_t *h = calloc(1, sizeof(handle_t));
    h->filter = n;
    pthread_cond_init(&h->cond, NULL);
    pthread_mutex_lock(&lock);
    h->order = ++next_order;
    handle_t **tail = &handles;
    while (*tail) tail = &(*tail)->next;
    *tail = h;
    pthread_mutex_unlock(&lock);
    pthread_mutex_unlock(&queue_lock);
    return h;
}

EXPORT int WinDivertSetParam(void *handle, int param, uint64_t value)
{
    (void)handle; (void)param; (void)value;
    return 1;
}

EXPORT int WinDivertRecv(void *handle, void *pPacket, uint32_t packetLen, void *pAddr, uint32_t *readLen)
{
    handle_t *h = handle;
    pthread_mutex_lock(&lock);
    while (!h->head && !h->closed) pthread_cond_wait(&h->cond, &lock);
    if (h->closed) {
        pthread_mutex_unlock(&lock);
        errno = EBADF;
        return 0;
    }
    packet_t *pk = h->head;
    h->head = pk->next;
    if (!h->head) h->tail = NULL;
    pthread_mutex_unlock(&lock);
    uint32_t len = pk->len < packetLen ? pk->len : packetLen;
    memcpy(pPacket, pk->data, len);
    if (pAddr) memcpy(pAddr, &pk->addr, sizeof pk->addr);
    if (readLen) *readLen = len;
    free(pk);
    return 1;
}

EXPORT int WinDivertSend(void *handle, void *pPacket, uint32_t packetLen, void *pAddr, uint32_t *writeLen)
{
    handle_t *h = handle, *next;
    DIVERT_ADDRESS addr = *(DIVERT_ADDRESS *)pAddr;
    info_t in;
    info_of(pPacket, packetLen, addr.Flags & FLAG_INBOUND, &in);
    pthread_mutex_lock(&lock);
    if ((next = match(h->order, 0, &in))) enqueue(next, pPacket, packetLen, &addr);
    pthread_mutex_unlock(&lock);
    if (!next) {
        struct sockaddr_in to = { 0 };
        if (!in.ipv4) { errno = EAFNOSUPPORT; return 0; }
        to.sin_family = AF_INET;
        to.sin_addr.s_addr = htonl(in.dst);
        if (sendto(raw_fd, pPacket, packetLen, 0, (struct sockaddr *)&to, sizeof to) < 0) return 0;
    }
    if (writeLen) *writeLen = packetLen;
    return 1;
}

/* Wakes a WinDivertRecv that waits on the handle, which then fails. The handle's memory is kept,
   since that call may still be waking up; the queue is unbound with the last handle. */
EXPORT int WinDivertClose(void *handle)
{
    handle_t *h = handle, **link;
    int last;
    pthread_mutex_lock(&queue_lock);
    pthread_mutex_lock(&lock);
    if (h->closed) {
        pthread_mutex_unlock(&lock);
        pthread_mutex_unlock(&queue_lock);
        return 1;
    }
    h->closed = 1;
    pthread_cond_broadcast(&h->cond);
    for (link = &handles; *link; link = &(*link)->next)
        if (*link == h) { *link = h->next; break; }
    while (h->head) { packet_t *pk = h->head; h->head = pk->next; free(pk); }
    h->tail = NULL;
    last = handles == NULL;
    pthread_mutex_unlock(&lock);
    if (last && nfq) stop_queue();
    pthread_mutex_unlock(&queue_lock);
    return 1;
}
