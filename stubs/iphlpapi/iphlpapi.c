/* Stand-in for Windows' Iphlpapi.dll: GetIpForwardTable and GetIpAddrTable answered from this
   machine's routing table (/proc/net/route) and addresses (getifaddrs), in the Windows layouts. */
#include <stdio.h>
#include <stdint.h>
#include <string.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <netinet/in.h>

#define NO_ERROR 0
#define ERROR_INSUFFICIENT_BUFFER 122
#define MAX_ROWS 256

typedef struct { uint32_t dest, mask, policy, nextHop, ifIndex, type, proto, age, nextHopAS, metric[5]; } MIB_IPFORWARDROW;
typedef struct { uint32_t addr, index, mask, bcastAddr, reasmSize; uint16_t unused1, wType; } MIB_IPADDRROW;

/* Copies count rows of size bytes after the DWORD count into table, or asks for a larger buffer. */
static uint32_t answer(void *table, uint32_t *size, const void *rows, uint32_t count, size_t rowSize)
{
    uint32_t needed = (uint32_t)(4 + count * rowSize);
    if (table == NULL || *size < needed)
    {
        *size = needed;
        return ERROR_INSUFFICIENT_BUFFER;
    }
    memcpy(table, &count, 4);
    memcpy((char *)table + 4, rows, count * rowSize);
    return NO_ERROR;
}

uint32_t GetIpForwardTable(void *table, uint32_t *size, int order)
{
    MIB_IPFORWARDROW rows[MAX_ROWS];
    uint32_t count = 0;
    char line[512], iface[IF_NAMESIZE + 1];
    unsigned int dest, gateway, flags, refCnt, use, metric, mask;
    FILE *route = fopen("/proc/net/route", "r");
    if (route == NULL) return 1;
    fgets(line, sizeof line, route);
    while (count < MAX_ROWS && fgets(line, sizeof line, route))
    {
        if (sscanf(line, "%16s %x %x %x %u %u %u %x", iface, &dest, &gateway, &flags, &refCnt, &use, &metric, &mask) != 8 || !(flags & 1)) continue;
        MIB_IPFORWARDROW *row = &rows[count++];
        memset(row, 0, sizeof *row);
        row->dest = dest;
        row->mask = mask;
        row->nextHop = gateway;
        row->ifIndex = if_nametoindex(iface);
        row->type = gateway ? 4 : 3;
        row->proto = 3;
        row->metric[0] = metric;
    }
    fclose(route);
    return answer(table, size, rows, count, sizeof(MIB_IPFORWARDROW));
}

uint32_t GetIpAddrTable(void *table, uint32_t *size, int order)
{
    MIB_IPADDRROW rows[MAX_ROWS];
    uint32_t count = 0;
    struct ifaddrs *list, *a;
    if (getifaddrs(&list) != 0) return 1;
    for (a = list; a != NULL && count < MAX_ROWS; a = a->ifa_next)
    {
        if (a->ifa_addr == NULL || a->ifa_addr->sa_family != AF_INET) continue;
        MIB_IPADDRROW *row = &rows[count++];
        memset(row, 0, sizeof *row);
        row->addr = ((struct sockaddr_in *)a->ifa_addr)->sin_addr.s_addr;
        row->index = if_nametoindex(a->ifa_name);
        row->mask = a->ifa_netmask ? ((struct sockaddr_in *)a->ifa_netmask)->sin_addr.s_addr : 0;
        row->bcastAddr = (a->ifa_flags & IFF_BROADCAST) && a->ifa_broadaddr ? ((struct sockaddr_in *)a->ifa_broadaddr)->sin_addr.s_addr : 0;
        row->reasmSize = 65535;
    }
    freeifaddrs(list);
    return answer(table, size, rows, count, sizeof(MIB_IPADDRROW));
}
