/* Gives the greeting's text and how often to print it (the GREETING_COUNT directive). */
#include "greeting.h"

#ifndef GREETING_COUNT
#define GREETING_COUNT 1
#endif

const char *greeting_text(void)
{
  return "hello, built by elteNo's GCCBuild";
}

int greeting_count(void)
{
  return GREETING_COUNT;
}
