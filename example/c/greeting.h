/* The example program's one module: builds the greeting it prints. */
#ifndef GREETING_H
#define GREETING_H

const char *greeting_text(void);
int greeting_count(void);

#endif
