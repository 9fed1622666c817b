/*
 * Stand-in for the two Windows application-recovery calls of kernel32 that the console's
 * Program makes (RegisterApplicationRecoveryCallback, ApplicationRecoveryFinished). Mono has no
 * kernel32; without these entry points Main dies with EntryPointNotFoundException. There is no
 * Windows Error Reporting here to call the callback: a crash is handled by the console's own
 * unhandled-exception handler, which starts the new copy.
 */
#include <stdint.h>

typedef int (*recovery_callback)(void *parameter);

/* S_OK: the callback is accepted; nothing here will ever call it. */
int RegisterApplicationRecoveryCallback(recovery_callback callback, void *parameter,
                                        uint32_t ping_interval, uint32_t flags)
{
    (void)callback; (void)parameter; (void)ping_interval; (void)flags;
    return 0;
}

void ApplicationRecoveryFinished(int success)
{
    (void)success;
}
