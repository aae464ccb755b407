/* Plain stand-in for Windows Security Center's wscapi.dll, built into libwscapi.so:
   the antivirus health comes from the setting WSC_ANTIVIRUS_HEALTH (0 is good). */
#include <stdlib.h>

int WscGetSecurityProviderHealth(int providers, int *health)
{
    const char *value = getenv("WSC_ANTIVIRUS_HEALTH");
    if (value == NULL)
    {
        return 1;
    }

    *health = atoi(value);
    return 0;
}
