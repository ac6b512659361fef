/*
 * iphlpapi.c - a Linux stand-in for the three iphlpapi.dll functions that src/IpHelperTables.cs
 * calls: GetExtendedTcpTable, GetExtendedUdpTable and SetTcpEntry. Built as libiphlpapi.so, which
 * Mono's DllImport of "iphlpapi.dll" loads from beside the exe or from LD_LIBRARY_PATH:
 *
 *   gcc -shared -fPIC -O2 -Wall -o libiphlpapi.so stubs/iphlpapi/iphlpapi.c
 *
 * Tables come from /proc/net/{tcp,tcp6,udp,udp6}; each socket's owning PID is found by scanning
 * /proc/[pid]/fd for socket:[inode] links (0 when no visible process owns it). Rows use the
 * layouts IpHelperTables reads: a 4-byte row count, then packed rows, addresses as network-order
 * bytes, ports as htons(port) in the low 16 bits of a 4-byte field. SetTcpEntry with state 12
 * (delete TCB) drops the matching IPv4 TCP connection through sock_diag SOCK_DESTROY.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <linux/inet_diag.h>
#include <linux/netlink.h>
#include <linux/sock_diag.h>
#include <netinet/in.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <unistd.h>

#define NO_ERROR 0u
#define ERROR_ACCESS_DENIED 5u
#define ERROR_INVALID_PARAMETER 87u
#define ERROR_INSUFFICIENT_BUFFER 122u
#define ERROR_NOT_FOUND 1168u

#define WIN_AF_INET 2
#define WIN_AF_INET6 23
#define TCP_TABLE_OWNER_PID_ALL 5
#define UDP_TABLE_OWNER_PID 1
#define MIB_TCP_STATE_DELETE_TCB 12
#define SLACK_ROWS 16

/* One parsed /proc/net line. Addresses keep the kernel's in-memory (network-order) bytes. */
struct rec {
    uint8_t laddr[16], raddr[16];
    uint16_t lport, rport; /* host order */
    int state;             /* Linux TCP state number */
    unsigned long inode;
};

struct recs {
    struct rec *v;
    size_t n, cap;
};

/* Linux tcp_states.h numbering (index) to MIB_TCP_STATE numbers. */
static const int mib_state[] = {0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9, 4};

/* Parses a kernel hex address: each 8-digit group is one 32-bit word in host order. */
static int parse_addr(const char *hex, uint8_t *out, int words)
{
    if ((int)strlen(hex) != words * 8)
        return -1;
    memset(out, 0, 16);
    for (int w = 0; w < words; w++) {
        char buf[9];
        memcpy(buf, hex + w * 8, 8);
        buf[8] = 0;
        uint32_t v = (uint32_t)strtoul(buf, NULL, 16);
        memcpy(out + w * 4, &v, 4);
    }
    return 0;
}

/* Reads every socket row of one /proc/net file; words is 1 for IPv4 files, 4 for IPv6. */
static int read_proc(const char *path, int words, struct recs *r)
{
    FILE *f = fopen(path, "r");
    if (!f)
        return -1;
    char line[512];
    if (!fgets(line, sizeof line, f)) { /* header */
        fclose(f);
        return 0;
    }
    while (fgets(line, sizeof line, f)) {
        char la[40], ra[40];
        unsigned lp, rp, st;
        unsigned long inode;
        if (sscanf(line, " %*d: %39[0-9A-Fa-f]:%x %39[0-9A-Fa-f]:%x %x %*x:%*x %*x:%*x %*x %*u %*u %lu",
                   la, &lp, ra, &rp, &st, &inode) != 6)
            continue;
        struct rec e;
        if (parse_addr(la, e.laddr, words) || parse_addr(ra, e.raddr, words))
            continue;
        e.lport = (uint16_t)lp;
        e.rport = (uint16_t)rp;
        e.state = (int)st;
        e.inode = inode;
        if (r->n == r->cap) {
            size_t cap = r->cap ? r->cap * 2 : 64;
            struct rec *nv = realloc(r->v, cap * sizeof *nv);
            if (!nv)
                break;
            r->v = nv;
            r->cap = cap;
        }
        r->v[r->n++] = e;
    }
    fclose(f);
    return 0;
}

static int cmp_rec(const void *a, const void *b)
{
    const struct rec *x = a, *y = b;
    int c = memcmp(x->laddr, y->laddr, 16);
    if (c)
        return c;
    return (int)x->lport - (int)y->lport;
}

/* Socket inode to owning PID, sorted by inode for bsearch. */
struct owner {
    unsigned long inode;
    int pid;
};

struct owners {
    struct owner *v;
    size_t n, cap;
};

static int cmp_owner(const void *a, const void *b)
{
    const struct owner *x = a, *y = b;
    if (x->inode != y->inode)
        return x->inode < y->inode ? -1 : 1;
    return x->pid - y->pid; /* lowest pid first when a socket is shared */
}

static void load_owners(struct owners *o)
{
    DIR *proc = opendir("/proc");
    if (!proc)
        return;
    struct dirent *pd;
    while ((pd = readdir(proc))) {
        if (!isdigit((unsigned char)pd->d_name[0]))
            continue;
        char path[300];
        snprintf(path, sizeof path, "/proc/%s/fd", pd->d_name);
        DIR *fds = opendir(path);
        if (!fds)
            continue;
        int pid = atoi(pd->d_name);
        struct dirent *fd;
        while ((fd = readdir(fds))) {
            if (fd->d_name[0] == '.')
                continue;
            char link[600], target[64];
            snprintf(link, sizeof link, "%s/%s", path, fd->d_name);
            ssize_t len = readlink(link, target, sizeof target - 1);
            if (len <= 0)
                continue;
            target[len] = 0;
            unsigned long inode;
            if (sscanf(target, "socket:[%lu]", &inode) != 1)
                continue;
            if (o->n == o->cap) {
                size_t cap = o->cap ? o->cap * 2 : 256;
                struct owner *nv = realloc(o->v, cap * sizeof *nv);
                if (!nv)
                    break;
                o->v = nv;
                o->cap = cap;
            }
            o->v[o->n].inode = inode;
            o->v[o->n].pid = pid;
            o->n++;
        }
        closedir(fds);
    }
    closedir(proc);
    if (o->n)
        qsort(o->v, o->n, sizeof *o->v, cmp_owner);
}

static uint32_t owner_pid(const struct owners *o, unsigned long inode)
{
    if (inode == 0)
        return 0;
    size_t lo = 0, hi = o->n; /* first entry with this inode */
    while (lo < hi) {
        size_t mid = (lo + hi) / 2;
        if (o->v[mid].inode < inode)
            lo = mid + 1;
        else
            hi = mid;
    }
    return (lo < o->n && o->v[lo].inode == inode) ? (uint32_t)o->v[lo].pid : 0;
}

static void put32(uint8_t *p, uint32_t v) { memcpy(p, &v, 4); }

/* Writes one row in the layout the caller reads for this table. */
static void write_row(uint8_t *p, const struct rec *e, int tcp, int v6, uint32_t pid)
{
    uint32_t lport = htons(e->lport), rport = htons(e->rport);
    uint32_t state = (e->state > 0 && e->state <= 12) ? (uint32_t)mib_state[e->state] : 0;
    if (tcp && !v6) { /* MIB_TCPROW_OWNER_PID, 24 bytes */
        put32(p, state);
        memcpy(p + 4, e->laddr, 4);
        put32(p + 8, lport);
        memcpy(p + 12, e->raddr, 4);
        put32(p + 16, rport);
        put32(p + 20, pid);
    } else if (!tcp && !v6) { /* MIB_UDPROW_OWNER_PID, 12 bytes */
        memcpy(p, e->laddr, 4);
        put32(p + 4, lport);
        put32(p + 8, pid);
    } else if (tcp) { /* MIB_TCP6ROW_OWNER_PID, 56 bytes */
        memcpy(p, e->laddr, 16);
        put32(p + 16, 0);
        put32(p + 20, lport);
        memcpy(p + 24, e->raddr, 16);
        put32(p + 40, 0);
        put32(p + 44, rport);
        put32(p + 48, state);
        put32(p + 52, pid);
    } else { /* MIB_UDP6ROW_OWNER_PID, 28 bytes */
        memcpy(p, e->laddr, 16);
        put32(p + 16, 0);
        put32(p + 20, lport);
        put32(p + 24, pid);
    }
}

static uint32_t get_table(void *table, int *size, int order, int family, int tcp)
{
    if (!size)
        return ERROR_INVALID_PARAMETER;
    int v6 = family == WIN_AF_INET6;
    size_t rowsz = tcp ? (v6 ? 56 : 24) : (v6 ? 28 : 12);
    char path[32];
    snprintf(path, sizeof path, "/proc/net/%s%s", tcp ? "tcp" : "udp", v6 ? "6" : "");

    struct recs r = {0};
    read_proc(path, v6 ? 4 : 1, &r); /* a missing file (no IPv6) is an empty table */
    size_t need = 4 + r.n * rowsz;
    if (!table || *size < 0 || (size_t)*size < need) {
        *size = (int)(need + SLACK_ROWS * rowsz); /* room for rows that appear before the refill */
        free(r.v);
        return ERROR_INSUFFICIENT_BUFFER;
    }
    if (order && r.n > 1)
        qsort(r.v, r.n, sizeof *r.v, cmp_rec);

    struct owners o = {0};
    load_owners(&o);
    uint8_t *p = table;
    put32(p, (uint32_t)r.n);
    for (size_t i = 0; i < r.n; i++)
        write_row(p + 4 + i * rowsz, &r.v[i], tcp, v6, owner_pid(&o, r.v[i].inode));
    *size = (int)need;
    free(o.v);
    free(r.v);
    return NO_ERROR;
}

uint32_t GetExtendedTcpTable(void *table, int *size, int order, int family, int tableClass, uint32_t reserved)
{
    (void)reserved;
    if ((family != WIN_AF_INET && family != WIN_AF_INET6) || tableClass != TCP_TABLE_OWNER_PID_ALL)
        return ERROR_INVALID_PARAMETER;
    return get_table(table, size, order, family, 1);
}

uint32_t GetExtendedUdpTable(void *table, int *size, int order, int family, int tableClass, uint32_t reserved)
{
    (void)reserved;
    if ((family != WIN_AF_INET && family != WIN_AF_INET6) || tableClass != UDP_TABLE_OWNER_PID)
        return ERROR_INVALID_PARAMETER;
    return get_table(table, size, order, family, 0);
}

/* MIB_TCPROW: addresses as network-order bytes, ports as htons(port) in the low 16 bits. */
struct mib_tcprow {
    int32_t state;
    uint32_t localAddr, localPort, remoteAddr, remotePort;
};

static uint32_t errno_code(int err)
{
    if (err == EPERM || err == EACCES)
        return ERROR_ACCESS_DENIED;
    if (err == ENOENT)
        return ERROR_NOT_FOUND;
    return (uint32_t)err;
}

uint32_t SetTcpEntry(const struct mib_tcprow *row)
{
    if (!row || row->state != MIB_TCP_STATE_DELETE_TCB)
        return ERROR_INVALID_PARAMETER;

    struct {
        struct nlmsghdr nlh;
        struct inet_diag_req_v2 req;
    } msg;
    memset(&msg, 0, sizeof msg);
    msg.nlh.nlmsg_len = sizeof msg;
    msg.nlh.nlmsg_type = SOCK_DESTROY;
    msg.nlh.nlmsg_flags = NLM_F_REQUEST | NLM_F_ACK;
    msg.nlh.nlmsg_seq = 1;
    msg.req.sdiag_family = AF_INET;
    msg.req.sdiag_protocol = IPPROTO_TCP;
    msg.req.idiag_states = ~0u;
    msg.req.id.idiag_sport = (uint16_t)row->localPort;
    msg.req.id.idiag_dport = (uint16_t)row->remotePort;
    msg.req.id.idiag_src[0] = row->localAddr;
    msg.req.id.idiag_dst[0] = row->remoteAddr;
    msg.req.id.idiag_if = 0;
    msg.req.id.idiag_cookie[0] = INET_DIAG_NOCOOKIE;
    msg.req.id.idiag_cookie[1] = INET_DIAG_NOCOOKIE;

    int fd = socket(AF_NETLINK, SOCK_DGRAM | SOCK_CLOEXEC, NETLINK_SOCK_DIAG);
    if (fd < 0)
        return errno_code(errno);
    struct timeval tv = {2, 0};
    setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
    struct sockaddr_nl kernel = {.nl_family = AF_NETLINK};
    if (sendto(fd, &msg, sizeof msg, 0, (struct sockaddr *)&kernel, sizeof kernel) < 0) {
        int err = errno;
        close(fd);
        return errno_code(err);
    }

    uint32_t result = (uint32_t)EPROTO;
    char buf[8192];
    for (;;) {
        ssize_t len = recv(fd, buf, sizeof buf, 0);
        if (len < 0) {
            if (errno == EINTR)
                continue;
            result = errno_code(errno);
            break;
        }
        int done = 0;
        for (struct nlmsghdr *h = (struct nlmsghdr *)buf; NLMSG_OK(h, len); h = NLMSG_NEXT(h, len)) {
            if (h->nlmsg_seq != msg.nlh.nlmsg_seq || h->nlmsg_type != NLMSG_ERROR)
                continue;
            const struct nlmsgerr *e = NLMSG_DATA(h);
            result = e->error == 0 ? NO_ERROR : errno_code(-e->error);
            done = 1;
            break;
        }
        if (done || len == 0)
            break;
    }
    close(fd);
    return result;
}
