/* Stand-in for the Windows keyboard API (user32.dll): a key table that the host sets and
   GetAsyncKeyState reads. Bit 0x8000 means the key is down now. */
static short table[256];

short GetAsyncKeyState(int key) { return key >= 0 && key < 256 ? table[key] : 0; }

void SetKeyDown(int key, int down) { if (key >= 0 && key < 256) table[key] = down ? (short)0x8000 : 0; }
