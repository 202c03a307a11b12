/* Substituto do kernel32.dll (a porta COM da impressora Bluetooth) para o Mono: \\.\COMn é o
   arquivo COMn em $PORTAS_COM_DIR e o que se grava na porta vai para o fim desse arquivo. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

/* O identificador é BASE + a posição do caminho aqui: um valor que não é descritor nenhum, então
   o close do Mono, ao soltar o SafeFileHandle, só o recusa. */
#define BASE 0x40000000
static char *portas[64];

intptr_t CreateFileW(const uint16_t *nome, uint32_t acesso, uint32_t comp, void *seg, uint32_t criacao, uint32_t flags, void *modelo)
{
	char p[4096];
	int n = snprintf(p, sizeof p, "%s/", getenv("PORTAS_COM_DIR")), k;
	if (nome[0] == '\\') nome += 4;
	while (*nome && n < (int)sizeof p - 1) p[n++] = *nome++;
	p[n] = 0;
	if (access(p, F_OK)) { errno = 2; return -1; }
	for (k = 0; k < 64 && portas[k] && strcmp(portas[k], p); k++);
	if (k == 64) { errno = 4; return -1; }
	if (!portas[k]) portas[k] = strdup(p);
	return BASE + k;
}

int SetCommTimeouts(intptr_t h, void *t) { return 1; }

int WriteFile(intptr_t h, const void *b, uint32_t n, uint32_t *escritos, void *ov)
{
	FILE *f = fopen(portas[h - BASE], "ab");
	*escritos = f ? fwrite(b, 1, n, f) : 0;
	if (f) fclose(f);
	return f && *escritos == n;
}
