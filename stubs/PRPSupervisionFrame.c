/* Stand-in for the outside program PRPSupervisionFrame.exe, which sends the PRP supervision frames:
   it says that it started and runs until it is ended. Built as a native program, so that Mono's
   Process.GetProcessesByName("PRPSupervisionFrame") finds it by its file name. */
#include <stdio.h>
#include <unistd.h>

int main(void)
{
    puts("PRPSupervisionFrame.exe started");
    fflush(stdout);
    pause();
    return 0;
}
