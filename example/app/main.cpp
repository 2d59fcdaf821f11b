#include <cstdio>

int main()
{
    std::puts("Hello from the build machine");
    return 0;
}
