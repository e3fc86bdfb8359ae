/*
 * Stand-in for Windows' Ws2_32.dll: the byte-order calls ntohs and ntohl that AddressPort,
 * AddressPortRange and the filters import. Built as Ws2_32.dll.so, the file .NET on Linux loads
 * for the library name "Ws2_32.dll".
 */
#include <stdint.h>

__attribute__((visibility("default"))) uint16_t ntohs(uint16_t value)
{
#if __BYTE_ORDER__ == __ORDER_LITTLE_ENDIAN__
    return __builtin_bswap16(value);
#else
    return value;
#endif
}

__attribute__((visibility("default"))) uint32_t ntohl(uint32_t value)
{
#if __BYTE_ORDER__ == __ORDER_LITTLE_ENDIAN__
    return __builtin_bswap32(value);
#else
    return value;
#endif
}
