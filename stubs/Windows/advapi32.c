/*
 * Stand-in for the three calls of Windows' advapi32.dll that ServiceCommunicator.SIDProcessor makes:
 * ConvertStringSidToSid, GetLengthSid and LookupAccountSid. Mono has no advapi32, so without this
 * NameOfWorldSid throws DllNotFoundException; Mono finds this library as libadvapi32.so beside the
 * assembly. It knows one account, the well-known SID S-1-1-0 by its name Everyone.
 */
#include <errno.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_SID 1337
#define ERROR_NONE_MAPPED 1332
#define ERROR_INSUFFICIENT_BUFFER 122
#define SID_TYPE_WELL_KNOWN_GROUP 5
#define MAX_SUB_AUTHORITIES 15

/* A SID as Windows lays it out: revision, count, 48-bit authority, then 32-bit sub-authorities. */
typedef struct
{
    unsigned char revision;
    unsigned char subAuthorityCount;
    unsigned char authority[6];
    unsigned int subAuthority[MAX_SUB_AUTHORITIES];
} SID;

int GetLengthSid(const SID *sid)
{
    return 8 + 4 * sid->subAuthorityCount;
}

/* Parses "S-R-A-S1-S2..." into a SID allocated with malloc, which Marshal.FreeHGlobal frees. */
int ConvertStringSidToSid(const char *text, SID **result)
{
    SID sid;
    char *end;
    unsigned long long authority;
    int i;

    memset(&sid, 0, sizeof(sid));
    if (text == NULL || (text[0] != 'S' && text[0] != 's') || text[1] != '-')
    {
        errno = ERROR_INVALID_SID;
        return 0;
    }
    sid.revision = (unsigned char)strtoul(text + 2, &end, 10);
    if (*end != '-')
    {
        errno = ERROR_INVALID_SID;
        return 0;
    }
    authority = strtoull(end + 1, &end, 10);
    for (i = 0; i < 6; i++)
    {
        sid.authority[5 - i] = (unsigned char)(authority >> (8 * i));
    }
    while (*end == '-' && sid.subAuthorityCount < MAX_SUB_AUTHORITIES)
    {
        sid.subAuthority[sid.subAuthorityCount++] = (unsigned int)strtoul(end + 1, &end, 10);
    }
    if (*end != '\0' || sid.revision != 1)
    {
        errno = ERROR_INVALID_SID;
        return 0;
    }
    *result = malloc(sizeof(SID));
    memcpy(*result, &sid, sizeof(SID));
    return 1;
}

/* Names the SID when the name and the (empty) domain fit their buffers, as Windows does. */
int LookupAccountSid(const char *systemName, const SID *sid, char *name, unsigned int *nameLength,
                     char *domain, unsigned int *domainLength, int *use)
{
    static const unsigned char world[6] = { 0, 0, 0, 0, 0, 1 };
    const char *account = "Everyone";
    unsigned int needed = (unsigned int)strlen(account) + 1;

    (void)systemName;
    if (sid->subAuthorityCount != 1 || sid->subAuthority[0] != 0 || memcmp(sid->authority, world, 6) != 0)
    {
        errno = ERROR_NONE_MAPPED;
        return 0;
    }
    if (*nameLength < needed || *domainLength < 1)
    {
        *nameLength = needed;
        *domainLength = 1;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    strcpy(name, account);
    domain[0] = '\0';
    *nameLength = needed - 1;
    *domainLength = 0;
    *use = SID_TYPE_WELL_KNOWN_GROUP;
    return 1;
}
