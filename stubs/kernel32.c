/* Stand-in for Windows' kernel32.dll, which these machines lack. It holds the one call that
   Leaf.WebClient makes, SetProcessWorkingSetSize (XMLHttpRequest.constructor). With -1, -1
   Windows trims the process's working set; here glibc hands the free heap back to the system.
   kernel32.targets builds it as libkernel32.so and Leaf.WebClient.dll.config maps it in. */
#include <malloc.h>

int SetProcessWorkingSetSize(void *process, int minimum, int maximum)
{
    if (minimum == -1 && maximum == -1)
        malloc_trim(0);
    return 1;
}
