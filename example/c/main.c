/* The example program: prints the greeting of greeting.c. */
#include <stdio.h>
#include "greeting.h"

int main(void)
{
  for (int i = 1; i <= greeting_count(); i++)
    printf("%d: %s\n", i, greeting_text());
  return 0;
}
