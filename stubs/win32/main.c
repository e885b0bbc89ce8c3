/* Stand-in for the game: a process named "main" that waits until it is ended. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
