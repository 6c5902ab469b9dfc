/* pro_ext.h: the Library Construction Kit's header, cut down. */
#define API_VERSION 900
typedef struct { char ev_type; long ev_long; } Value;
int FASTCALL _Alloca(unsigned int size);
