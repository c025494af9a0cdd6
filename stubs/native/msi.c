/* Stand-in for msi.dll's MsiEnumRelatedProducts (built as libmsi.so). The installed products of an upgrade code
   are the lines of the file $MSI_STANDIN_DIR/<upgrade code> (default folder /var/lib/msi-standin). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_NO_MORE_ITEMS 259
#define PRODUCT_CODE_LENGTH 38

int MsiEnumRelatedProducts(const char *upgradeCode, unsigned int reserved, unsigned int index, char *productBuffer)
{
    const char *folder = getenv("MSI_STANDIN_DIR") ? getenv("MSI_STANDIN_DIR") : "/var/lib/msi-standin";
    char path[4096], line[256];
    snprintf(path, sizeof(path), "%s/%s", folder, upgradeCode);
    FILE *file = fopen(path, "r");
    if (file == 0)
        return ERROR_NO_MORE_ITEMS;

    unsigned int found = 0;
    while (fgets(line, sizeof(line), file) != 0)
    {
        line[strcspn(line, "\r\n")] = 0;
        if (strlen(line) == PRODUCT_CODE_LENGTH && found++ == index)
        {
            memcpy(productBuffer, line, PRODUCT_CODE_LENGTH + 1);
            fclose(file);
            return ERROR_SUCCESS;
        }
    }
    fclose(file);
    return ERROR_NO_MORE_ITEMS;
}
