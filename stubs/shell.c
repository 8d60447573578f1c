/*
 * Stand-in for the Windows shell's COM objects, which Linux doesn't have. Built twice, as
 * libole32.so (CoCreateInstance) and libshell32.so (SHCreateItemFromParsingName), which Mono finds
 * on LD_LIBRARY_PATH. It serves the ShellLink object (IShellLinkW and IPersistFile: a shortcut is
 * a plain text file of key=value lines), the FileOpenDialog object (its Show runs zenity's folder
 * chooser on the X display) and the IShellItem that carries a folder. Strings are UTF-16.
 */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/wait.h>

typedef uint16_t wchar;
typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define ERROR_CANCELLED ((HRESULT)0x800704C7)
#define CLASS_E_NOAGGREGATION ((HRESULT)0x80040110)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IShellLinkW = { 0x000214F9, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IPersistFile = { 0x0000010B, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IFileOpenDialog = { 0xD57C7288, 0xD4AD, 0x4768, { 0xBE, 0x02, 0x9D, 0x96, 0x95, 0x32, 0xD9, 0x60 } };
static const GUID IID_IShellItem = { 0x43826D1E, 0xE718, 0x42EE, { 0xBC, 0x55, 0xA1, 0xE2, 0x61, 0xC3, 0x7B, 0xFE } };
static const GUID CLSID_ShellLink = { 0x00021401, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID CLSID_FileOpenDialog = { 0xDC1C5A9C, 0xE88A, 0x4DDE, { 0xA5, 0xA1, 0x60, 0xF8, 0x2A, 0x20, 0xAE, 0xF7 } };

static int same(const GUID *x, const GUID *y) { return memcmp(x, y, sizeof(GUID)) == 0; }

/* Every slot a caller doesn't use answers E_NOTIMPL. */
static HRESULT notimpl(void) { return E_NOTIMPL; }

// === UTF-16 strings ==========================================================

static size_t wlen(const wchar *s) { size_t n = 0; while (s[n]) n++; return n; }

static wchar *wdup(const wchar *s) {
	if (!s) return NULL;
	size_t n = wlen(s) + 1;
	wchar *d = malloc(n * sizeof(wchar));
	if (d) memcpy(d, s, n * sizeof(wchar));
	return d;
}

static void wset(wchar **field, const wchar *s) { free(*field); *field = wdup(s); }

/* UTF-16 to a new UTF-8 string. */
static char *utf8(const wchar *s) {
	size_t n = s ? wlen(s) : 0, j = 0;
	char *d = malloc(n * 3 + 1);
	if (!d) return NULL;
	for (size_t i = 0; i < n; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		if (c < 0x80) d[j++] = c;
		else if (c < 0x800) { d[j++] = 0xC0 | c >> 6; d[j++] = 0x80 | (c & 0x3F); }
		else if (c < 0x10000) { d[j++] = 0xE0 | c >> 12; d[j++] = 0x80 | (c >> 6 & 0x3F); d[j++] = 0x80 | (c & 0x3F); }
		else { d[j++] = 0xF0 | c >> 18; d[j++] = 0x80 | (c >> 12 & 0x3F); d[j++] = 0x80 | (c >> 6 & 0x3F); d[j++] = 0x80 | (c & 0x3F); }
	}
	d[j] = 0;
	return d;
}

/* UTF-8 to a new UTF-16 string. */
static wchar *utf16(const char *s) {
	size_t n = strlen(s), j = 0;
	wchar *d = malloc((n + 1) * sizeof(wchar));
	if (!d) return NULL;
	for (size_t i = 0; i < n;) {
		unsigned char b = s[i];
		uint32_t c; int more;
		if (b < 0x80) { c = b; more = 0; }
		else if (b >= 0xF0) { c = b & 0x07; more = 3; }
		else if (b >= 0xE0) { c = b & 0x0F; more = 2; }
		else { c = b & 0x1F; more = 1; }
		for (i++; more > 0 && i < n; more--, i++) c = c << 6 | (s[i] & 0x3F);
		if (c >= 0x10000) { c -= 0x10000; d[j++] = 0xD800 + (c >> 10); d[j++] = 0xDC00 + (c & 0x3FF); }
		else d[j++] = c;
	}
	d[j] = 0;
	return d;
}

// === IShellItem: a folder by its path =========================================

typedef struct Item { void **vtbl; int refs; wchar *path; } Item;

static HRESULT item_qi(Item *self, const GUID *iid, void **out) {
	if (!out) return E_POINTER;
	if (!same(iid, &IID_IUnknown) && !same(iid, &IID_IShellItem)) { *out = NULL; return E_NOINTERFACE; }
	self->refs++;
	*out = self;
	return S_OK;
}
static uint32_t item_addref(Item *self) { return ++self->refs; }
static uint32_t item_release(Item *self) {
	int n = --self->refs;
	if (n == 0) { free(self->path); free(self); }
	return n;
}
/* Any SIGDN gives the file-system path, in memory that Marshal.FreeCoTaskMem (free) releases. */
static HRESULT item_name(Item *self, uint32_t sigdn, wchar **out) {
	(void)sigdn;
	*out = wdup(self->path);
	return *out ? S_OK : E_OUTOFMEMORY;
}
static void *item_vtbl[] = { item_qi, item_addref, item_release, notimpl, notimpl, item_name, notimpl, notimpl };

static Item *item_new(const wchar *path) {
	Item *i = calloc(1, sizeof(Item));
	if (!i) return NULL;
	i->vtbl = item_vtbl;
	i->refs = 1;
	i->path = wdup(path);
	return i;
}

typedef HRESULT (*name_fn)(void *, uint32_t, wchar **);

// === ShellLink: IShellLinkW and IPersistFile ==================================

typedef struct Link {
	void **vtbl;      /* IShellLinkW */
	void **persist;   /* IPersistFile */
	int refs;
	wchar *path, *dir, *icon, *desc;
	int iconIndex;
} Link;

#define LINK(p) ((Link *)((char *)(p) - offsetof(Link, persist)))

static HRESULT link_qi(Link *self, const GUID *iid, void **out) {
	if (!out) return E_POINTER;
	if (same(iid, &IID_IUnknown) || same(iid, &IID_IShellLinkW)) *out = &self->vtbl;
	else if (same(iid, &IID_IPersistFile)) *out = &self->persist;
	else { *out = NULL; return E_NOINTERFACE; }
	self->refs++;
	return S_OK;
}
static uint32_t link_addref(Link *self) { return ++self->refs; }
static uint32_t link_release(Link *self) {
	int n = --self->refs;
	if (n == 0) { free(self->path); free(self->dir); free(self->icon); free(self->desc); free(self); }
	return n;
}
/* Copies the stored target into the caller's buffer of cch characters, cut short if need be. */
static HRESULT link_getpath(Link *self, wchar *buf, int cch, void *finddata, uint32_t flags) {
	(void)finddata; (void)flags;
	if (!buf || cch <= 0) return E_POINTER;
	size_t n = self->path ? wlen(self->path) : 0;
	if (n >= (size_t)cch) n = cch - 1;
	if (n) memcpy(buf, self->path, n * sizeof(wchar));
	buf[n] = 0;
	return self->path ? S_OK : E_FAIL;
}
static HRESULT link_setdesc(Link *self, const wchar *s) { wset(&self->desc, s); return S_OK; }
static HRESULT link_setdir(Link *self, const wchar *s) { wset(&self->dir, s); return S_OK; }
static HRESULT link_seticon(Link *self, const wchar *s, int index) { wset(&self->icon, s); self->iconIndex = index; return S_OK; }
static HRESULT link_setpath(Link *self, const wchar *s) { wset(&self->path, s); return S_OK; }

static void *link_vtbl[] = {
	link_qi, link_addref, link_release,
	link_getpath, notimpl, notimpl, notimpl, link_setdesc, notimpl, link_setdir, notimpl, notimpl,
	notimpl, notimpl, notimpl, notimpl, notimpl, link_seticon, notimpl, notimpl, link_setpath
};

static HRESULT file_qi(void *p, const GUID *iid, void **out) { return link_qi(LINK(p), iid, out); }
static uint32_t file_addref(void *p) { return link_addref(LINK(p)); }
static uint32_t file_release(void *p) { return link_release(LINK(p)); }

/* Reads a shortcut written by file_save back in. */
static HRESULT file_load(void *p, const wchar *name, uint32_t mode) {
	(void)mode;
	Link *self = LINK(p);
	char *file = utf8(name), line[8192];
	FILE *f = file ? fopen(file, "r") : NULL;
	free(file);
	if (!f) return E_FAIL;
	while (fgets(line, sizeof line, f)) {
		line[strcspn(line, "\r\n")] = 0;
		char *value = strchr(line, '=');
		if (!value) continue;
		*value++ = 0;
		wchar *w = utf16(value);
		if (!strcmp(line, "Target")) wset(&self->path, w);
		else if (!strcmp(line, "WorkingDirectory")) wset(&self->dir, w);
		else if (!strcmp(line, "Icon")) wset(&self->icon, w);
		else if (!strcmp(line, "IconIndex")) self->iconIndex = atoi(value);
		else if (!strcmp(line, "Description")) wset(&self->desc, w);
		free(w);
	}
	fclose(f);
	return S_OK;
}

/* Writes what the setters were given as plain text lines. */
static HRESULT file_save(void *p, const wchar *name, int remember) {
	(void)remember;
	Link *self = LINK(p);
	char *file = utf8(name);
	FILE *f = file ? fopen(file, "w") : NULL;
	free(file);
	if (!f) return E_FAIL;
	const char *keys[] = { "Target", "WorkingDirectory", "Icon", "Description" };
	wchar *values[] = { self->path, self->dir, self->icon, self->desc };
	for (int i = 0; i < 4; i++) {
		char *v = utf8(values[i]);
		fprintf(f, "%s=%s\n", keys[i], v ? v : "");
		free(v);
	}
	fprintf(f, "IconIndex=%d\n", self->iconIndex);
	return fclose(f) == 0 ? S_OK : E_FAIL;
}

static void *file_vtbl[] = { file_qi, file_addref, file_release, notimpl, notimpl, file_load, file_save, notimpl, notimpl };

// === FileOpenDialog: zenity's folder chooser ==================================

typedef struct Dialog { void **vtbl; int refs; wchar *title, *ok, *start, *result; } Dialog;

static HRESULT dialog_qi(Dialog *self, const GUID *iid, void **out) {
	if (!out) return E_POINTER;
	if (!same(iid, &IID_IUnknown) && !same(iid, &IID_IFileOpenDialog)) { *out = NULL; return E_NOINTERFACE; }
	self->refs++;
	*out = self;
	return S_OK;
}
static uint32_t dialog_addref(Dialog *self) { return ++self->refs; }
static uint32_t dialog_release(Dialog *self) {
	int n = --self->refs;
	if (n == 0) { free(self->title); free(self->ok); free(self->start); free(self->result); free(self); }
	return n;
}
static HRESULT dialog_options(Dialog *self, uint32_t fos) { (void)self; (void)fos; return S_OK; }
/* The start folder is whatever the given item's GetDisplayName says. */
static HRESULT dialog_setfolder(Dialog *self, Item *item) {
	wchar *path;
	if (!item) return E_POINTER;
	HRESULT hr = ((name_fn)item->vtbl[5])(item, 0x80058000u, &path);
	if (hr == S_OK) { free(self->start); self->start = path; }
	return hr;
}
static HRESULT dialog_settitle(Dialog *self, const wchar *s) { wset(&self->title, s); return S_OK; }
static HRESULT dialog_setok(Dialog *self, const wchar *s) { wset(&self->ok, s); return S_OK; }

static char *option(const char *name, const wchar *value, const char *suffix) {
	char *v = utf8(value), *s = malloc(strlen(name) + strlen(v ? v : "") + strlen(suffix) + 1);
	if (s) sprintf(s, "%s%s%s", name, v ? v : "", suffix);
	free(v);
	return s;
}

/* Runs zenity and keeps the folder it prints; a cancel or a failure gives ERROR_CANCELLED.
   zenity's folder chooser takes no --ok-label, so the OK label is kept but not shown. */
static HRESULT dialog_show(Dialog *self, void *owner) {
	(void)owner;
	char *args[8] = { "zenity", "--file-selection", "--directory" };
	int n = 3, fds[2], status;
	if (self->title) args[n++] = option("--title=", self->title, "");
	if (self->start) args[n++] = option("--filename=", self->start, "/");
	args[n] = NULL;
	if (pipe(fds) != 0) return E_FAIL;
	pid_t pid = fork();
	if (pid == 0) {
		dup2(fds[1], 1);
		close(fds[0]);
		close(fds[1]);
		execvp(args[0], args);
		_exit(127);
	}
	close(fds[1]);
	char out[8192];
	size_t got = 0;
	ssize_t r;
	while (got < sizeof out - 1 && (r = read(fds[0], out + got, sizeof out - 1 - got)) > 0) got += r;
	close(fds[0]);
	out[got] = 0;
	out[strcspn(out, "\n")] = 0;
	for (int i = 3; i < n; i++) free(args[i]);
	if (pid < 0 || waitpid(pid, &status, 0) < 0 || !WIFEXITED(status) || WEXITSTATUS(status) != 0 || !out[0])
		return ERROR_CANCELLED;
	free(self->result);
	self->result = utf16(out);
	return S_OK;
}
static HRESULT dialog_result(Dialog *self, Item **out) {
	if (!self->result) { *out = NULL; return E_FAIL; }
	*out = item_new(self->result);
	return *out ? S_OK : E_OUTOFMEMORY;
}

/* IUnknown, IModalWindow::Show, then IFileDialog in its order up to GetResult. */
static void *dialog_vtbl[] = {
	dialog_qi, dialog_addref, dialog_release, dialog_show,
	notimpl, notimpl, notimpl, notimpl, notimpl, dialog_options, notimpl, notimpl, dialog_setfolder,
	notimpl, notimpl, notimpl, notimpl, dialog_settitle, dialog_setok, notimpl, dialog_result
};

// === The exported entry points ================================================

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out) {
	(void)context;
	if (!out) return E_POINTER;
	*out = NULL;
	if (outer) return CLASS_E_NOAGGREGATION;
	if (same(clsid, &CLSID_ShellLink)) {
		Link *l = calloc(1, sizeof(Link));
		if (!l) return E_OUTOFMEMORY;
		l->vtbl = link_vtbl;
		l->persist = file_vtbl;
		HRESULT hr = link_qi(l, iid, out);
		if (hr != S_OK) free(l);
		return hr;
	}
	if (same(clsid, &CLSID_FileOpenDialog)) {
		Dialog *d = calloc(1, sizeof(Dialog));
		if (!d) return E_OUTOFMEMORY;
		d->vtbl = dialog_vtbl;
		HRESULT hr = dialog_qi(d, iid, out);
		if (hr != S_OK) free(d);
		return hr;
	}
	return REGDB_E_CLASSNOTREG;
}

HRESULT SHCreateItemFromParsingName(const wchar *path, void *bindContext, const GUID *iid, void **out) {
	(void)bindContext;
	if (!out) return E_POINTER;
	*out = NULL;
	Item *i = item_new(path);
	if (!i) return E_OUTOFMEMORY;
	HRESULT hr = item_qi(i, iid, out);
	item_release(i);
	return hr;
}
