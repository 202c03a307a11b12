/* Substituto do winspool.drv (o spooler do Windows) para o Mono: as impressoras são as subpastas
   de $IMPRESSORAS_DIR (arquivos driver, porta, status e padrao) e cada documento impresso vira,
   na pasta da impressora, um arquivo documento-<n>.prn com os bytes crus. */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t wc;
typedef struct {
	wc *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
	void *pDevMode;
	wc *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
	void *pSecurityDescriptor;
	uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2W;
typedef struct { char pasta[4096]; FILE *f; } Impressora;

/* UTF-8 -> UTF-16 (plano básico); com d nulo só conta. Devolve as unidades, com o zero do fim. */
static uint32_t u16(wc *d, const char *t)
{
	const unsigned char *s = (const unsigned char *)t;
	uint32_t n = 0;
	for (unsigned c; (c = *s++); n++) {
		if (c >= 0xE0) { c = (c & 15) << 12 | (s[0] & 63) << 6 | (s[1] & 63); s += 2; }
		else if (c >= 0xC0) c = (c & 31) << 6 | (*s++ & 63);
		if (d) d[n] = c;
	}
	if (d) d[n] = 0;
	return n + 1;
}

static void u8(char *d, const wc *s)
{
	for (; *s; s++)
		if (*s < 0x80) *d++ = *s;
		else if (*s < 0x800) { *d++ = 0xC0 | *s >> 6; *d++ = 0x80 | (*s & 63); }
		else { *d++ = 0xE0 | *s >> 12; *d++ = 0x80 | (*s >> 6 & 63); *d++ = 0x80 | (*s & 63); }
	*d = 0;
}

/* A primeira linha do arquivo arq da impressora imp; devolve se o arquivo existe. */
static int ler(const char *imp, const char *arq, char *v, int tam)
{
	char p[4096];
	snprintf(p, sizeof p, "%s/%s/%s", getenv("IMPRESSORAS_DIR"), imp, arq);
	FILE *f = fopen(p, "r");
	v[0] = 0;
	if (f) { if (!fgets(v, tam, f)) v[0] = 0; fclose(f); }
	v[strcspn(v, "\r\n")] = 0;
	return f != NULL;
}

static int pasta(const struct dirent *e) { return e->d_type == DT_DIR && e->d_name[0] != '.'; }

static int listar(struct dirent ***l)
{
	const char *r = getenv("IMPRESSORAS_DIR");
	int n = r ? scandir(r, l, pasta, alphasort) : -1;
	if (n < 0) *l = NULL;
	return n < 0 ? 0 : n;
}

static void soltar(struct dirent **l, int n)
{
	while (n--) free(l[n]);
	free(l);
}

/* Põe s no fim das cadeias (só conta, sem buffer) e devolve onde ficou. */
static wc *por(wc **fim, const char *s, uint32_t *tam)
{
	wc *p = *fim;
	uint32_t n = u16(p, s);
	*tam += n * 2;
	if (p) *fim += n;
	return p;
}

/* Nível 2: as estruturas no começo do buffer e as cadeias logo depois delas. */
int EnumPrintersW(uint32_t flags, wc *servidor, uint32_t nivel, uint8_t *buf, uint32_t cb, uint32_t *precisa, uint32_t *quantas)
{
	struct dirent **l;
	int n = listar(&l);
	uint32_t tam = 0;
	char v[1024];
	for (int escrever = 0; escrever < 2 && tam <= cb; escrever++) {
		PRINTER_INFO_2W x, *p = escrever ? (PRINTER_INFO_2W *)buf : &x;
		wc *fim = escrever ? (wc *)(p + n) : NULL;
		tam = n * sizeof x;
		for (int k = 0; k < n; k++, p += escrever) {
			const char *nome = l[k]->d_name;
			memset(p, 0, sizeof *p);
			p->pPrinterName = por(&fim, nome, &tam);
			ler(nome, "driver", v, sizeof v);
			p->pDriverName = por(&fim, v, &tam);
			ler(nome, "porta", v, sizeof v);
			p->pPortName = por(&fim, v, &tam);
			ler(nome, "status", v, sizeof v);
			p->Status = strtoul(v, NULL, 0);
		}
	}
	soltar(l, n);
	*precisa = tam;
	*quantas = tam <= cb ? n : 0;
	if (tam > cb) errno = 122;
	return tam <= cb;
}

int GetDefaultPrinterW(wc *buf, uint32_t *cch)
{
	struct dirent **l;
	int n = listar(&l), erro = 2;
	char v[8];
	for (int k = 0; k < n && erro == 2; k++)
		if (ler(l[k]->d_name, "padrao", v, sizeof v)) {
			uint32_t tam = u16(NULL, l[k]->d_name);
			erro = buf && *cch >= tam ? 0 : 122;
			if (!erro) u16(buf, l[k]->d_name);
			*cch = tam;
		}
	soltar(l, n);
	errno = erro;
	return !erro;
}

int OpenPrinterW(const wc *nome, Impressora **h, void *padrao)
{
	char n[1024];
	struct stat st;
	Impressora *p = calloc(1, sizeof *p);
	u8(n, nome);
	snprintf(p->pasta, sizeof p->pasta, "%s/%s", getenv("IMPRESSORAS_DIR"), n);
	if (!*n || *n == '.' || strchr(n, '/') || stat(p->pasta, &st) || !S_ISDIR(st.st_mode)) {
		free(p);
		*h = NULL;
		errno = 1801;
		return 0;
	}
	*h = p;
	return 1;
}

/* Um documento novo: o número seguinte ao maior documento-<n>.prn da pasta. */
int StartDocPrinterW(Impressora *h, uint32_t nivel, void *doc)
{
	DIR *d = opendir(h->pasta);
	struct dirent *e;
	int n = 0, k;
	char p[4200];
	while (d && (e = readdir(d)))
		if (sscanf(e->d_name, "documento-%d.prn", &k) == 1 && k > n) n = k;
	if (d) closedir(d);
	snprintf(p, sizeof p, "%s/documento-%d.prn", h->pasta, ++n);
	return (h->f = fopen(p, "wbx")) ? n : 0;
}

int StartPagePrinter(Impressora *h) { return h->f != NULL; }
int EndPagePrinter(Impressora *h) { return h->f != NULL; }

int WritePrinter(Impressora *h, const void *b, uint32_t n, uint32_t *escritos)
{
	*escritos = h->f ? fwrite(b, 1, n, h->f) : 0;
	return h->f && *escritos == n;
}

int EndDocPrinter(Impressora *h)
{
	int ok = h->f && !fclose(h->f);
	h->f = NULL;
	return ok;
}

int ClosePrinter(Impressora *h)
{
	if (h->f) fclose(h->f);
	free(h);
	return 1;
}
