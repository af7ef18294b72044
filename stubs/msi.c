/* Stand-in for Windows' msi.dll, so that Engine runs under Mono: it answers
   that no MSI product is installed. Built as libmsi.so by the test project. */

#define ERROR_NO_MORE_ITEMS 259
#define ERROR_UNKNOWN_PRODUCT 1605

int MsiEnumRelatedProducts(const void *upgradeCode, int reserved, int index, void *productCode)
{
    return ERROR_NO_MORE_ITEMS;
}

int MsiGetProductInfo(const void *product, const void *property, void *value, int *len)
{
    return ERROR_UNKNOWN_PRODUCT;
}
