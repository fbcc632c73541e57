/*
 * Stand-in for National Instruments' GPIB-32 driver (GPIB-32.dll): only ibdev and ThreadIbsta,
 * with no bus behind them. ibdev hands out a new device handle for board 0 to 3 and primary
 * address 1 to 30; anything else gives -1 with ERR in the thread's status.
 */
#define ERR  0x8000
#define CMPL 0x0100

static __thread int ibsta;
static int lastHandle;

int ibdev(int boardIndex, int primaryAddress, int secondaryAddress, int timeOut, int eot, int eos)
{
    if (boardIndex < 0 || boardIndex > 3 || primaryAddress < 1 || primaryAddress > 30)
    {
        ibsta = ERR;
        return -1;
    }
    ibsta = CMPL;
    return __sync_add_and_fetch(&lastHandle, 1);
}

int ThreadIbsta(void)
{
    return ibsta;
}
