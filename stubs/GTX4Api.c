/*
 * Stand-in for the native printer library GTX4Api.dll, which can't be had here: built as
 * libGTX4Api.so beside the exe. It writes and reads job files (.arx4) itself, and a printer is a
 * folder in $PRINTERS_DIR (else ./printers) that keeps a log, the last job, and its serial and mac.
 * Only the entry points that Command reaches are here; each returns 0, or -1999 on any failure.
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <png.h>
#include <zlib.h>

#define GT_UNEXPECTED_ERROR -1999
#define PATHLEN 4096

#pragma pack(push, 1)
typedef struct {
	char szFileName[260];
	char szTransFile[260];
	char szJobName[128];
	uint8_t byPlatenSize, byResolution, byInk, byWInkVer, byHighlight, byChoke, byDoublePrint, byTransLayer;
	int32_t bPause, bDivide, bMultiple, bUniPrint;
	int32_t uiReserved1, uiReserved2;
} GTOPTION;

typedef struct {
	uint8_t byMachineMode;
	char szJobName[128];
	char szDateTime[20];
	char szPlatenSize[8];
	uint8_t byInk, byWInkVer;
	int32_t bEcoMode;
	uint8_t byResolution, byHighlight, byMask, byInkVolume, byDoublePrint, byTime;
	int32_t iWhiteness;
	int32_t bDivide;
	uint8_t byDivideSpan;
	int32_t bPause;
	uint8_t byPauseSpan;
	int32_t bMaterialBlack, bMultiple, bTransColor, colorTrans;
	uint8_t byTolerance, byMinWhite, byChoke, bySaturation, byBrightness, byContrast;
	int32_t iCyanBalance, iMagentaBalance, iYellowBalance, iBlackBalance;
	int32_t bUniPrint, iInkColor, iInkWhite, iCopies;
} GTDATA;
#pragma pack(pop)

typedef struct { int32_t w, h; } SIZE;

enum { INK_WHITE = 1, INK_COLOR = 2, INK_BOTH = 3 };

typedef struct {
	uint8_t ink;
	int32_t wait, top, width, height;
	uint8_t *rgb;
} PASS;

typedef struct {
	GTDATA head;
	int32_t n;
	PASS *pass;
} JOB;

typedef struct {
	GTOPTION option;
	char printer[PATHLEN];
	PASS pass;
} HANDLE;

/* A UTF-16 string from Mono as UTF-8 in buf; NULL stays NULL. */
static char *utf8(const uint16_t *s, char *buf)
{
	char *p = buf;
	if (!s)
		return NULL;
	for (; *s && p < buf + PATHLEN - 5; s++) {
		uint32_t c = *s;
		if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
		if (c < 0x80)
			*p++ = c;
		else if (c < 0x800)
			*p++ = 0xC0 | c >> 6, *p++ = 0x80 | (c & 0x3F);
		else if (c < 0x10000)
			*p++ = 0xE0 | c >> 12, *p++ = 0x80 | (c >> 6 & 0x3F), *p++ = 0x80 | (c & 0x3F);
		else
			*p++ = 0xF0 | c >> 18, *p++ = 0x80 | (c >> 12 & 0x3F), *p++ = 0x80 | (c >> 6 & 0x3F), *p++ = 0x80 | (c & 0x3F);
	}
	*p = 0;
	return buf;
}

static int inked(const uint8_t *px)
{
	return px[0] != 255 || px[1] != 255 || px[2] != 255;
}

static int read_job(const char *path, JOB *job)
{
	char key[4];
	int32_t i, ok;
	FILE *f = path ? fopen(path, "rb") : NULL;
	memset(job, 0, sizeof *job);
	if (!f)
		return -1;
	ok = fread(key, 4, 1, f) && !memcmp(key, "GTX4", 4) && fread(&job->head, sizeof job->head, 1, f)
		&& fread(&job->n, 4, 1, f) && job->n >= 0 && job->n < 10000;
	if (ok)
		job->pass = calloc(job->n + 1, sizeof(PASS));
	for (i = 0; ok && i < job->n; i++) {
		PASS *p = &job->pass[i];
		uint32_t n;
		uLongf len;
		uint8_t *z;
		ok = fread(&p->ink, 1, 1, f) && fread(&p->wait, 4, 1, f) && fread(&p->top, 4, 1, f)
			&& fread(&p->width, 4, 1, f) && fread(&p->height, 4, 1, f) && fread(&n, 4, 1, f)
			&& p->width >= 0 && p->height >= 0;
		if (!ok)
			break;
		len = (uLongf)p->width * p->height * 3;
		z = malloc(n + 1);
		p->rgb = malloc(len + 1);
		ok = fread(z, 1, n, f) == n && uncompress(p->rgb, &len, z, n) == Z_OK
			&& len == (uLongf)p->width * p->height * 3;
		free(z);
	}
	fclose(f);
	return ok ? 0 : -1;
}

static void free_job(JOB *job)
{
	int32_t i;
	for (i = 0; job->pass && i < job->n; i++)
		free(job->pass[i].rgb);
	free(job->pass);
}

/* Writes job to path; the header's byInk follows the inks of the passes. */
static int write_job(const char *path, JOB *job)
{
	int32_t i, white = 0, color = 0, ok;
	FILE *f = path ? fopen(path, "wb") : NULL;
	if (!f)
		return -1;
	for (i = 0; i < job->n; i++) {
		white |= job->pass[i].ink & INK_WHITE;
		color |= job->pass[i].ink & INK_COLOR;
	}
	if (white || color)
		job->head.byInk = white ? (color ? 2 : 1) : 0;
	ok = fwrite("GTX4", 4, 1, f) && fwrite(&job->head, sizeof job->head, 1, f) && fwrite(&job->n, 4, 1, f);
	for (i = 0; ok && i < job->n; i++) {
		PASS *p = &job->pass[i];
		uLong raw = (uLong)p->width * p->height * 3;
		uLongf len = compressBound(raw);
		uint8_t *z = malloc(len);
		uint32_t n;
		ok = compress(z, &len, p->rgb, raw) == Z_OK;
		n = len;
		ok = ok && fwrite(&p->ink, 1, 1, f) && fwrite(&p->wait, 4, 1, f) && fwrite(&p->top, 4, 1, f)
			&& fwrite(&p->width, 4, 1, f) && fwrite(&p->height, 4, 1, f) && fwrite(&n, 4, 1, f)
			&& fwrite(z, 1, n, f) == n;
		free(z);
	}
	return fclose(f) == 0 && ok ? 0 : -1;
}

/* The folder of the printer named name, or NULL when there is none. */
static char *printer_dir(const char *name, char *buf)
{
	struct stat st;
	const char *dir = getenv("PRINTERS_DIR");
	if (!name || !*name)
		return NULL;
	snprintf(buf, PATHLEN, "%s/%s", dir ? dir : "printers", name);
	return stat(buf, &st) == 0 && S_ISDIR(st.st_mode) ? buf : NULL;
}

static void log_line(const char *dir, const char *fmt, ...)
{
	char path[PATHLEN];
	va_list ap;
	FILE *f;
	snprintf(path, sizeof path, "%s/log", dir);
	if (!(f = fopen(path, "a")))
		return;
	fprintf(f, "%lld ", (long long)time(NULL) - 946684800LL);	/* seconds since 2000-01-01 UTC */
	va_start(ap, fmt);
	vfprintf(f, fmt, ap);
	va_end(ap);
	fputc('\n', f);
	fclose(f);
}

/* Hands a job to the printer: logs it as name, and keeps it as job.arx4 when keep is set. */
static int print_job(const char *dir, JOB *job, const char *name, int keep)
{
	char path[PATHLEN];
	snprintf(path, sizeof path, "%s/job.arx4", dir);
	if (keep && write_job(path, job) < 0)
		return GT_UNEXPECTED_ERROR;
	log_line(dir, "print %s", name);
	return 0;
}

int GTX4OpenPrinter(HANDLE **h, const uint16_t *printer, GTOPTION option)
{
	char name[PATHLEN], dir[PATHLEN];
	if (!option.szFileName[0] && !printer_dir(utf8(printer, name), dir))
		return GT_UNEXPECTED_ERROR;
	*h = calloc(1, sizeof(HANDLE));
	(*h)->option = option;
	if (!option.szFileName[0])
		strcpy((*h)->printer, dir);
	return 0;
}

int GTX4ProcessImage(HANDLE *h, SIZE size, const uint8_t *bits, int y)
{
	PASS *p = &h->pass;
	int32_t bottom;
	if (!p->rgb) {
		p->top = y;
		p->width = size.w;
	}
	bottom = y + size.h - p->top;
	if (bottom > p->height) {
		p->rgb = realloc(p->rgb, (size_t)bottom * p->width * 3 + 1);
		p->height = bottom;
	}
	memcpy(p->rgb + (size_t)(y - p->top) * p->width * 3, bits, (size_t)size.h * p->width * 3);
	return 0;
}

int GTX4ClosePrinter(HANDLE *h)
{
	static const char *platen[] = { "16x21", "16x18", "14x16", "10x12", "7x8" };
	GTOPTION *o = &h->option;
	JOB job = { { 0 }, 1, &h->pass }, mask;
	time_t now = time(NULL);
	int32_t r, c, result = 0;

	h->pass.ink = o->byInk == 1 ? INK_WHITE : o->byInk == 2 ? INK_BOTH : INK_COLOR;
	if (o->byTransLayer == 2) {
		if (read_job(o->szTransFile, &mask) < 0 || mask.n < 1)
			result = GT_UNEXPECTED_ERROR;
		for (r = 0; result == 0 && r < h->pass.height; r++) {
			PASS *m = &mask.pass[0];
			int32_t mr = h->pass.top + r - m->top;
			for (c = 0; mr >= 0 && mr < m->height && c < h->pass.width && c < m->width; c++)
				if (m->rgb[((size_t)mr * m->width + c) * 3] < 128)
					memset(h->pass.rgb + ((size_t)r * h->pass.width + c) * 3, 255, 3);
		}
		free_job(&mask);
	}

	memcpy(job.head.szJobName, o->szJobName, sizeof o->szJobName);
	job.head.byInk = o->byInk;
	job.head.byWInkVer = o->byWInkVer;
	job.head.byResolution = o->byResolution;
	job.head.byHighlight = o->byHighlight;
	job.head.byDoublePrint = o->byDoublePrint;
	job.head.bDivide = o->bDivide;
	job.head.bPause = o->bPause;
	job.head.bMultiple = o->bMultiple;
	job.head.byChoke = o->byChoke;
	job.head.bUniPrint = o->bUniPrint;
	job.head.iCopies = 1;
	strftime(job.head.szDateTime, sizeof job.head.szDateTime, "%Y/%m/%d %H:%M:%S", localtime(&now));
	strcpy(job.head.szPlatenSize, o->byPlatenSize <= 4 ? platen[o->byPlatenSize] : platen[2]);

	if (result == 0 && o->szFileName[0])
		result = write_job(o->szFileName, &job) < 0 ? GT_UNEXPECTED_ERROR : 0;
	else if (result == 0)
		result = print_job(h->printer, &job, job.head.szJobName, 1);
	free(h->pass.rgb);
	free(h);
	return result;
}

int GTX4ExtractData(const uint16_t *file, GTDATA *data, const uint16_t *img, SIZE limit)
{
	char name[PATHLEN], out[PATHLEN];
	JOB job;
	png_image png;
	uint8_t *canvas, *scaled;
	int32_t i, x, y, w = 0, h = 0, ow, oh, result = 0;

	if (read_job(utf8(file, name), &job) < 0) {
		free_job(&job);
		return GT_UNEXPECTED_ERROR;
	}
	*data = job.head;
	if (img) {
		for (i = 0; i < job.n; i++) {
			if (job.pass[i].width > w)
				w = job.pass[i].width;
			if (job.pass[i].top + job.pass[i].height > h)
				h = job.pass[i].top + job.pass[i].height;
		}
		canvas = malloc((size_t)w * h * 3 + 1);
		memset(canvas, 128, (size_t)w * h * 3);	/* garment grey */
		for (i = 0; i < job.n; i++) {
			PASS *p = &job.pass[i];
			for (y = 0; y < p->height; y++)
				for (x = 0; x < p->width; x++) {
					uint8_t *src = p->rgb + ((size_t)y * p->width + x) * 3;
					if (p->top + y >= 0 && inked(src))
						memcpy(canvas + ((size_t)(p->top + y) * w + x) * 3, p->ink == INK_WHITE ? (uint8_t *)"\377\377\377" : src, 3);
				}
		}
		ow = w, oh = h;
		if (limit.w > 0 && limit.h > 0 && w > 0 && h > 0) {
			if ((long long)w * limit.h <= (long long)h * limit.w)
				oh = limit.h, ow = (long long)w * limit.h / h;
			else
				ow = limit.w, oh = (long long)h * limit.w / w;
			ow = ow < 1 ? 1 : ow, oh = oh < 1 ? 1 : oh;
		}
		scaled = malloc((size_t)ow * oh * 3 + 1);
		for (y = 0; y < oh; y++)
			for (x = 0; x < ow; x++)
				memcpy(scaled + ((size_t)y * ow + x) * 3, canvas + ((size_t)((long long)y * h / oh) * w + (long long)x * w / ow) * 3, 3);
		memset(&png, 0, sizeof png);
		png.version = PNG_IMAGE_VERSION;
		png.width = ow;
		png.height = oh;
		png.format = PNG_FORMAT_RGB;
		if (!png_image_write_to_file(&png, utf8(img, out), 0, scaled, 0, NULL))
			result = GT_UNEXPECTED_ERROR;
		free(canvas);
		free(scaled);
	}
	free_job(&job);
	return result;
}

/* Reads in, lets change() rework it into out's passes, and writes out. */
static int rework(const uint16_t *in, const uint16_t *out, void (*change)(JOB *, JOB *, int), int arg)
{
	char name[PATHLEN];
	JOB job, res;
	int result = GT_UNEXPECTED_ERROR;
	if (read_job(utf8(in, name), &job) == 0) {
		res = job;
		res.n = 0;
		res.pass = NULL;
		change(&job, &res, arg);
		result = write_job(utf8(out, name), &res) < 0 ? GT_UNEXPECTED_ERROR : 0;
		free(res.pass);
	}
	free_job(&job);
	return result;
}

static void add_pass(JOB *job, PASS p, uint8_t ink)
{
	p.ink = ink;
	job->pass = realloc(job->pass, (job->n + 1) * sizeof(PASS));
	job->pass[job->n++] = p;
}

static void reversal(JOB *in, JOB *out, int doublePrint)
{
	int32_t i;
	for (i = 0; i < in->n; i++) {
		if (in->pass[i].ink == INK_BOTH) {
			add_pass(out, in->pass[i], INK_COLOR);
			add_pass(out, in->pass[i], INK_WHITE);
		} else
			add_pass(out, in->pass[i], in->pass[i].ink);
	}
	out->head.byDoublePrint = doublePrint;
}

static void polye(JOB *in, JOB *out, int type)
{
	int32_t i, k;
	for (i = 0; i < in->n; i++) {
		for (k = 0; (in->pass[i].ink & INK_WHITE) && k < type; k++)
			add_pass(out, in->pass[i], INK_WHITE);
		add_pass(out, in->pass[i], in->pass[i].ink);
	}
	out->head.byHighlight = 5 + 2 * type;
}

/* Keeps the passes that have the ink arg, as passes of that ink alone. */
static void part(JOB *in, JOB *out, int ink)
{
	int32_t i;
	for (i = 0; i < in->n; i++)
		if (in->pass[i].ink & ink)
			add_pass(out, in->pass[i], ink);
}

int GTX4ReversalData(const uint16_t *in, const uint16_t *out, uint8_t doublePrint)
{
	return rework(in, out, reversal, doublePrint);
}

int GTX4PolyEData(const uint16_t *in, const uint16_t *out, int type)
{
	return rework(in, out, polye, type);
}

int GTX4SeparateData(const uint16_t *in, const uint16_t *out1, const uint16_t *out2)
{
	int result = rework(in, out1, part, INK_WHITE);
	return result < 0 ? result : rework(in, out2, part, INK_COLOR);
}

/* in1's header and passes, then in2's passes, the first of them waiting wait; highlight -1 keeps byHighlight. */
static int stack(const uint16_t *in1, const uint16_t *in2, int wait, int highlight, const uint16_t *out)
{
	char name[PATHLEN];
	JOB a, b, res;
	int32_t i, result = GT_UNEXPECTED_ERROR;
	int32_t ok = read_job(utf8(in1, name), &a) == 0;
	if (read_job(utf8(in2, name), &b) == 0 && ok) {
		res = a;
		res.n = 0;
		res.pass = NULL;
		for (i = 0; i < a.n; i++)
			add_pass(&res, a.pass[i], a.pass[i].ink);
		for (i = 0; i < b.n; i++)
			add_pass(&res, b.pass[i], b.pass[i].ink);
		if (b.n > 0)
			res.pass[a.n].wait = wait;
		if (highlight >= 0)
			res.head.byHighlight = highlight;
		result = write_job(utf8(out, name), &res) < 0 ? GT_UNEXPECTED_ERROR : 0;
		free(res.pass);
	}
	free_job(&a);
	free_job(&b);
	return result;
}

int GTX4StackData(const uint16_t *in1, const uint16_t *in2, int wait, const uint16_t *out)
{
	return stack(in1, in2, wait, -1, out);
}

int GTX4StackData_MMB(const uint16_t *in1, const uint16_t *in2, int wait, uint8_t highlight, const uint16_t *out)
{
	return stack(in1, in2, wait, highlight, out);
}

/* The printer side: a printer is a folder (see printer_dir). */

static int print_file(const uint16_t *printer, const uint16_t *file, const char *jobName, int keep)
{
	char name[PATHLEN], dir[PATHLEN];
	JOB job;
	int result = GT_UNEXPECTED_ERROR;
	if (read_job(utf8(file, name), &job) == 0 && printer_dir(utf8(printer, name), dir))
		result = print_job(dir, &job, jobName ? jobName : job.head.szJobName, keep);
	free_job(&job);
	return result;
}

int GTX4PrintData(const uint16_t *printer, const uint16_t *file, const uint16_t *jobName)
{
	char name[PATHLEN];
	return print_file(printer, file, utf8(jobName, name), 1);
}

int GTX4PrintData_AJD(const uint16_t *printer, const uint16_t *file, uint8_t autoDelete)
{
	return print_file(printer, file, NULL, autoDelete != 1);
}

int GTX4ControlPrinter(const uint16_t *printer, int type)
{
	/* in the order of the C# enum GTCTRL */
	static const char *control[] = { "maintenance circulation", "maintenance autocleaning",
		"operation printdisable", "operation printenable", "operation menulock",
		"operation menuunlock", "maintenance flush" };
	char name[PATHLEN], dir[PATHLEN];
	if (!printer_dir(utf8(printer, name), dir))
		return GT_UNEXPECTED_ERROR;
	if (type >= 0 && type < 7)
		log_line(dir, "%s", control[type]);
	else
		log_line(dir, "operation control %d", type);
	return 0;
}

/* Standard output for "", else the file; NULL for NULL. */
static FILE *open_out(const uint16_t *file, int *error)
{
	char name[PATHLEN];
	FILE *f;
	if (!file)
		return NULL;
	f = *file ? fopen(utf8(file, name), "w") : stdout;
	*error |= !f;
	return f;
}

static void close_out(FILE *f)
{
	if (f == stdout)
		fflush(f);
	else if (f)
		fclose(f);
}

typedef struct { int print, circulation, autocleaning, flush, disabled, locked; } LOGSUM;

static void log_sum(const char *dir, LOGSUM *sum)
{
	char path[PATHLEN], line[1024], kind[32], text[1000];
	long long t;
	FILE *f;
	memset(sum, 0, sizeof *sum);
	snprintf(path, sizeof path, "%s/log", dir);
	if (!(f = fopen(path, "r")))
		return;
	while (fgets(line, sizeof line, f)) {
		if (sscanf(line, "%lld %31s %999[^\n]", &t, kind, text) != 3)
			continue;
		if (!strcmp(kind, "print"))
			sum->print++;
		else if (!strcmp(kind, "maintenance")) {
			sum->circulation += !strcmp(text, "circulation");
			sum->autocleaning += !strcmp(text, "autocleaning");
			sum->flush += !strcmp(text, "flush");
		} else if (!strcmp(text, "printdisable") || !strcmp(text, "printenable"))
			sum->disabled = !strcmp(text, "printdisable");
		else if (!strcmp(text, "menulock") || !strcmp(text, "menuunlock"))
			sum->locked = !strcmp(text, "menulock");
	}
	fclose(f);
}

int GTX4GetStatus(const uint16_t *printer, const uint16_t *stat, const uint16_t *opt, const uint16_t *maint)
{
	char name[PATHLEN], dir[PATHLEN], path[PATHLEN];
	int error = 0;
	FILE *f;
	LOGSUM sum;
	JOB job;
	if (!printer_dir(utf8(printer, name), dir))
		return GT_UNEXPECTED_ERROR;
	log_sum(dir, &sum);
	if ((f = open_out(stat, &error)))
		fprintf(f, "print %s\nmenu %s\n", sum.disabled ? "disabled" : "enabled", sum.locked ? "locked" : "unlocked");
	close_out(f);
	if ((f = open_out(opt, &error))) {
		snprintf(path, sizeof path, "%s/job.arx4", dir);
		if (read_job(path, &job) == 0)
			fprintf(f, "job %s\nink %d\nresolution %d\nplaten %s\n", job.head.szJobName,
				job.head.byInk, job.head.byResolution, job.head.szPlatenSize);
		else
			fprintf(f, "job none\n");
		free_job(&job);
	}
	close_out(f);
	if ((f = open_out(maint, &error)))
		fprintf(f, "circulation %d\nautocleaning %d\nflush %d\n", sum.circulation, sum.autocleaning, sum.flush);
	close_out(f);
	return error ? GT_UNEXPECTED_ERROR : 0;
}

/* Copies the file dir/from to f. */
static int copy_to(const char *dir, const char *from, FILE *f)
{
	char path[PATHLEN], buf[4096];
	size_t n;
	FILE *in;
	snprintf(path, sizeof path, "%s/%s", dir, from);
	if (!(in = fopen(path, "rb")))
		return 1;
	while ((n = fread(buf, 1, sizeof buf, in)) > 0)
		fwrite(buf, 1, n, f);
	fclose(in);
	return 0;
}

int GTX4GetNumber(const uint16_t *printer, const uint16_t *digit, const uint16_t *serial, const uint16_t *mac)
{
	char name[PATHLEN], dir[PATHLEN];
	int error = 0;
	FILE *f;
	LOGSUM sum;
	if (!printer_dir(utf8(printer, name), dir))
		return GT_UNEXPECTED_ERROR;
	log_sum(dir, &sum);
	if ((f = open_out(digit, &error)))
		fprintf(f, "%d\n", sum.print);
	close_out(f);
	if ((f = open_out(serial, &error)))
		error |= copy_to(dir, "serial", f);
	close_out(f);
	if ((f = open_out(mac, &error)))
		error |= copy_to(dir, "mac", f);
	close_out(f);
	return error ? GT_UNEXPECTED_ERROR : 0;
}

int GTX4GetLog(const uint16_t *printer, const uint16_t *file)
{
	char name[PATHLEN], dir[PATHLEN];
	int error = 0;
	FILE *f;
	if (!printer_dir(utf8(printer, name), dir) || !(f = open_out(file, &error)))
		return GT_UNEXPECTED_ERROR;
	copy_to(dir, "log", f);
	close_out(f);
	return 0;
}

int GTX4PickLog(const uint16_t *log, const uint16_t *printFile, const uint16_t *operFile,
	const uint16_t *maintFile, int64_t start, int64_t end)
{
	char name[PATHLEN], line[1024], kind[32];
	int error = 0;
	long long t;
	FILE *in = fopen(utf8(log, name), "r");
	FILE *out[3];
	if (!in)
		return GT_UNEXPECTED_ERROR;
	out[0] = open_out(printFile, &error);
	out[1] = open_out(operFile, &error);
	out[2] = open_out(maintFile, &error);
	while (fgets(line, sizeof line, in)) {
		FILE *f = NULL;
		if (sscanf(line, "%lld %31s", &t, kind) != 2 || (start > 0 && t < start) || (end > 0 && t > end))
			continue;
		f = !strcmp(kind, "print") ? out[0] : !strcmp(kind, "operation") ? out[1]
			: !strcmp(kind, "maintenance") ? out[2] : NULL;
		if (f)
			fputs(line, f);
	}
	fclose(in);
	close_out(out[0]);
	close_out(out[1]);
	close_out(out[2]);
	return error ? GT_UNEXPECTED_ERROR : 0;
}
