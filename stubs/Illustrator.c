/*
 * Stand-in for Adobe Illustrator, the host program, which is not on these machines. It only stays
 * running until it is closed or killed, so that the installer can find, end and restart a process
 * named Illustrator. stubs/illustrator.sh builds it into the layout the installer searches.
 */
#include <unistd.h>

int main(void)
{
    for (;;) pause();
}
