/* Stand-in for SimConnect.dll, the library through which the Hub's MsfsSim reads and drives
 * Microsoft Flight Simulator. Built as a Linux shared library (libSimConnect.dll.so), it exports
 * the SimConnect_* calls MsfsSim imports and answers them with the message layouts MsfsSim reads.
 * It is written from MsfsSim's calls and read offsets only.
 *
 * SIMCONNECT_STANDIN_INPUT names a text file, read again for every answer:
 *   NAME=value              a variable of the user's aircraft (absent: 0 or empty)
 *   VERSION=12              the simulator's version that Open reports (absent: 11)
 *   @ID NAME=value          a variable of another object, ID 2 and up; its CATEGORY (Airplane,
 *                           Helicopter, Boat, GroundVehicle) picks the object types that list it
 *                           (absent: Airplane)
 *   TYPE|ICAO|REGION|FIELD=value|...    a facility (AIRPORT, VOR, NDB, WAYPOINT); FREQUENCY in Hz
 *   -TYPE|FIELD=value|...   a part of the record above it (RUNWAY, FREQUENCY, HELIPAD, ...),
 *                           one more '-' per level
 * While the file is missing there is no aircraft: no variables are answered.
 * SetDataOnSimObject writes NAME=value lines into that file.
 * SIMCONNECT_STANDIN_LOG names a file that gets one line "EVENT data" per event transmitted. */
#define _GNU_SOURCE
#include <ctype.h>
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define OK 0
#define FAIL ((int)0x80004005)
#define FRAME 0.05 /* seconds between sim frames */

typedef struct { char *name; unsigned type; } Datum;
typedef struct { unsigned id; int n; Datum *d; } Def;
typedef struct { unsigned id; int n; char **f; } FacDef;
typedef struct { unsigned req, def, period; double next; } Req;
typedef struct { unsigned id; char *name; } Named;
typedef struct Msg { struct Msg *next; unsigned size; unsigned char b[]; } Msg;
typedef struct {
    char input[1024], log[1024], plan[260];
    Def *defs; int ndefs;
    FacDef *facs; int nfacs;
    Req *reqs; int nreqs;
    Named *events, *subs; int nevents, nsubs;
    Msg *head, *tail, *given;
    unsigned packets;
} Conn;

/* The input file, parsed: values (obj 0 is the user's aircraft) and facility records. */
typedef struct { unsigned obj; char *name, *value; } Val;
typedef struct { int depth, parent, nkv; char *type, *icao, *region; char **kv; } Rec;
typedef struct { int exists; char *text; Val *vals; int nvals; Rec *recs; int nrecs; } Input;

static void *grow(void *p, int n, size_t sz) { return realloc(p, (size_t)(n + 1) * sz); }
static char *dup(const char *s) { return strdup(s ? s : ""); }
static double now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec + t.tv_nsec / 1e9; }

static void put32(unsigned char *b, int at, unsigned v) { memcpy(b + at, &v, 4); }
static void putf(unsigned char *b, int at, float v) { memcpy(b + at, &v, 4); }
static void putd(unsigned char *b, int at, double v) { memcpy(b + at, &v, 8); }
static void puts_(unsigned char *b, int at, int len, const char *s) {
    size_t n = s ? strlen(s) : 0;
    if (n) memcpy(b + at, s, n < (size_t)len ? n : (size_t)len - 1);
}

/* A message on the queue: size at 0, its id at 8, the rest zero for the caller to fill. */
static unsigned char *queue(Conn *c, unsigned id, unsigned size) {
    Msg *m = calloc(1, sizeof(Msg) + size);
    m->size = size;
    put32(m->b, 0, size); put32(m->b, 4, 1); put32(m->b, 8, id);
    if (c->tail) c->tail->next = m; else c->head = m;
    c->tail = m;
    return m->b;
}

static void exception(Conn *c, unsigned code) {
    unsigned char *b = queue(c, 1, 24);
    put32(b, 12, code); put32(b, 16, c->packets);
}

static void trim(char *s) {
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
}
static char *skipws(char *s) { while (isspace((unsigned char)*s)) s++; return s; }

static Input load(const char *path) {
    Input in = {0};
    FILE *f = path[0] ? fopen(path, "rb") : NULL;
    if (!f) return in;
    in.exists = 1;
    fseek(f, 0, SEEK_END); long n = ftell(f); fseek(f, 0, SEEK_SET);
    in.text = calloc(1, n + 1);
    n = (long)fread(in.text, 1, n, f);
    fclose(f);
    for (char *line = in.text, *next; line && *line; line = next) {
        next = strchr(line, '\n');
        if (next) *next++ = 0;
        trim(line); line = skipws(line);
        if (!*line || *line == '#') continue;
        if (strchr(line, '|')) {
            Rec r = {0};
            while (*line == '-') { r.depth++; line++; }
            char *part;
            r.type = strsep(&line, "|");
            if (r.depth == 0) { r.icao = strsep(&line, "|"); r.region = strsep(&line, "|"); }
            while ((part = strsep(&line, "|"))) { r.kv = grow(r.kv, r.nkv, sizeof(char *)); r.kv[r.nkv++] = part; }
            r.parent = -1;
            for (int i = in.nrecs - 1; r.depth > 0 && i >= 0; i--)
                if (in.recs[i].depth == r.depth - 1) { r.parent = i; break; }
            if (r.depth > 0 && r.parent < 0) { free(r.kv); continue; }
            in.recs = grow(in.recs, in.nrecs, sizeof(Rec));
            in.recs[in.nrecs++] = r;
            continue;
        }
        Val v = {0};
        if (*line == '@') { v.obj = (unsigned)strtoul(line + 1, &line, 10); line = skipws(line); }
        if (v.obj == 1) v.obj = 0;
        char *eq = strchr(line, '=');
        if (!eq) continue;
        *eq = 0; trim(line);
        v.name = line; v.value = skipws(eq + 1);
        in.vals = grow(in.vals, in.nvals, sizeof(Val));
        in.vals[in.nvals++] = v;
    }
    return in;
}

static void unload(Input *in) {
    for (int i = 0; i < in->nrecs; i++) free(in->recs[i].kv);
    free(in->recs); free(in->vals); free(in->text);
}

static const char *value(Input *in, unsigned obj, const char *name) {
    const char *found = NULL;
    for (int i = 0; i < in->nvals; i++)
        if (in->vals[i].obj == obj && !strcasecmp(in->vals[i].name, name)) found = in->vals[i].value;
    return found;
}

static const char *field(Rec *r, const char *name) {
    size_t n = strlen(name);
    for (int i = 0; i < r->nkv; i++)
        if (!strncasecmp(r->kv[i], name, n) && r->kv[i][n] == '=') return r->kv[i] + n + 1;
    /* A VOR's own position is its position unless given apart. */
    return !strncmp(name, "VOR_", 4) ? field(r, name + 4) : NULL;
}
static double fieldd(Rec *r, const char *name) { const char *v = field(r, name); return v ? atof(v) : 0; }

static Conn *conn(void *h) { return (Conn *)h; }
static Def *def(Conn *c, unsigned id, int make) {
    for (int i = 0; i < c->ndefs; i++) if (c->defs[i].id == id) return &c->defs[i];
    if (!make) return NULL;
    c->defs = grow(c->defs, c->ndefs, sizeof(Def));
    c->defs[c->ndefs] = (Def){ id, 0, NULL };
    return &c->defs[c->ndefs++];
}
static int datum_size(unsigned type) { return type == 6 ? 32 : type == 9 ? 256 : 8; }
static int def_size(Def *d) { int n = 0; for (int i = 0; i < d->n; i++) n += datum_size(d->d[i].type); return n; }

/* One object's variables laid out as the definition lists them (object 1: the user's aircraft). */
static void layout(unsigned char *b, Def *d, Input *in, unsigned obj) {
    if (obj == 1) obj = 0;
    for (int i = 0, at = 0; i < d->n; at += datum_size(d->d[i++].type)) {
        const char *v = value(in, obj, d->d[i].name);
        if (d->d[i].type == 5 || d->d[i].type == 6 || d->d[i].type == 9) puts_(b, at, datum_size(d->d[i].type), v);
        else putd(b, at, v ? atof(v) : 0);
    }
}

static void object_data(Conn *c, unsigned id, unsigned req, Def *d, Input *in, unsigned obj, unsigned entry, unsigned outOf) {
    unsigned char *b = queue(c, id, 40 + def_size(d));
    put32(b, 12, req); put32(b, 16, obj); put32(b, 20, d->id);
    put32(b, 28, entry); put32(b, 32, outOf); put32(b, 36, d->n);
    layout(b + 40, d, in, obj);
}

/* The requests whose time has come, answered from the file as it is now. */
static void answer_due(Conn *c) {
    double t = now();
    Input in = {0};
    int loaded = 0;
    for (int i = 0; i < c->nreqs; i++) {
        Req *r = &c->reqs[i];
        if (r->next < 0 || t < r->next) continue;
        r->next = r->period == 3 ? t + FRAME : r->period == 4 ? t + 1 : -1;
        if (!loaded) { in = load(c->input); loaded = 1; }
        Def *d = def(c, r->def, 0);
        if (in.exists && d) object_data(c, 8, r->req, d, &in, 1, 0, 1);
    }
    if (loaded) unload(&in);
}

int SimConnect_Open(void **h, const char *name, void *hwnd, unsigned userEvent, void *hEvent, unsigned config) {
    (void)name; (void)hwnd; (void)userEvent; (void)hEvent; (void)config;
    Conn *c = calloc(1, sizeof(Conn));
    const char *in = getenv("SIMCONNECT_STANDIN_INPUT"), *log = getenv("SIMCONNECT_STANDIN_LOG");
    snprintf(c->input, sizeof c->input, "%s", in ? in : "");
    snprintf(c->log, sizeof c->log, "%s", log ? log : "");
    unsigned char *b = queue(c, 2, 284);
    puts_(b, 12, 256, "SimConnect stand-in");
    Input i = load(c->input);
    const char *version = value(&i, 0, "VERSION");
    put32(b, 268, version ? (unsigned)atoi(version) : 11);
    unload(&i);
    *h = c;
    return OK;
}

int SimConnect_Close(void *h) {
    Conn *c = conn(h);
    if (!c) return FAIL;
    for (Msg *m = c->head, *n; m; m = n) { n = m->next; free(m); }
    free(c->given);
    for (int i = 0; i < c->ndefs; i++) { for (int k = 0; k < c->defs[i].n; k++) free(c->defs[i].d[k].name); free(c->defs[i].d); }
    for (int i = 0; i < c->nfacs; i++) { for (int k = 0; k < c->facs[i].n; k++) free(c->facs[i].f[k]); free(c->facs[i].f); }
    for (int i = 0; i < c->nevents; i++) free(c->events[i].name);
    for (int i = 0; i < c->nsubs; i++) free(c->subs[i].name);
    free(c->defs); free(c->facs); free(c->reqs); free(c->events); free(c->subs); free(c);
    return OK;
}

int SimConnect_GetNextDispatch(void *h, void **data, unsigned *size) {
    Conn *c = conn(h);
    if (!c) return FAIL;
    free(c->given); c->given = NULL;
    if (!c->head) answer_due(c);
    if (!c->head) return FAIL;
    Msg *m = c->head;
    c->head = m->next;
    if (!c->head) c->tail = NULL;
    c->given = m;
    *data = m->b; *size = m->size;
    return OK;
}

int SimConnect_GetLastSentPacketID(void *h, unsigned *id) {
    if (!h) return FAIL;
    *id = conn(h)->packets;
    return OK;
}

int SimConnect_AddToDataDefinition(void *h, unsigned defineId, const char *name, const char *units,
                                   unsigned type, float epsilon, unsigned datumId) {
    (void)units; (void)epsilon; (void)datumId;
    Conn *c = conn(h);
    if (!c) return FAIL;
    c->packets++;
    Def *d = def(c, defineId, 1);
    d->d = grow(d->d, d->n, sizeof(Datum));
    d->d[d->n++] = (Datum){ dup(name), type };
    return OK;
}

int SimConnect_RequestDataOnSimObject(void *h, unsigned req, unsigned defineId, unsigned obj, unsigned period,
                                      unsigned flags, unsigned origin, unsigned interval, unsigned limit) {
    (void)obj; (void)flags; (void)origin; (void)interval; (void)limit;
    Conn *c = conn(h);
    if (!c) return FAIL;
    c->packets++;
    int i = 0;
    while (i < c->nreqs && c->reqs[i].req != req) i++;
    if (i == c->nreqs) c->reqs = grow(c->reqs, c->nreqs++, sizeof(Req));
    c->reqs[i] = (Req){ req, defineId, period, now() };
    return OK;
}

static double metres(double lat1, double lon1, double lat2, double lon2) {
    double r = M_PI / 180, a = sin((lat2 - lat1) * r / 2), o = sin((lon2 - lon1) * r / 2);
    return 2 * 6371000 * asin(sqrt(a * a + cos(lat1 * r) * cos(lat2 * r) * o * o));
}

/* type: 0 the user, 1 every object, 2 airplanes, 3 helicopters, 4 boats, 5 ground vehicles. */
int SimConnect_RequestDataOnSimObjectType(void *h, unsigned req, unsigned defineId, unsigned radius, unsigned type) {
    static const char *categories[] = { "", "", "Airplane", "Helicopter", "Boat", "GroundVehicle" };
    Conn *c = conn(h);
    if (!c) return FAIL;
    c->packets++;
    Def *d = def(c, defineId, 0);
    Input in = load(c->input);
    if (d && in.exists) {
        const char *la = value(&in, 0, "PLANE LATITUDE"), *lo = value(&in, 0, "PLANE LONGITUDE");
        double lat = la ? atof(la) : 0, lon = lo ? atof(lo) : 0;
        unsigned ids[256], n = 0;
        ids[n++] = 1;   /* the user's aircraft */
        for (int i = 0; i < in.nvals && n < 256; i++) {
            unsigned o = in.vals[i].obj, seen = 0;
            for (unsigned k = 0; k < n; k++) seen |= ids[k] == o;
            const char *category = value(&in, o, "CATEGORY");
            if (o < 2 || seen || (type != 1 && (type > 5 || strcasecmp(category ? category : "Airplane", categories[type]))))
                continue;
            la = value(&in, o, "PLANE LATITUDE"); lo = value(&in, o, "PLANE LONGITUDE");
            if (metres(lat, lon, la ? atof(la) : 0, lo ? atof(lo) : 0) <= radius) ids[n++] = o;
        }
        for (unsigned k = 0; k < n; k++) object_data(c, 9, req, d, &in, ids[k], k, n);
    }
    unload(&in);
    return OK;
}

/* Each variable of the definition, from the data given, into the file as a NAME=value line. */
int SimConnect_SetDataOnSimObject(void *h, unsigned defineId, unsigned obj, unsigned flags, unsigned count,
                                  unsigned unitSize, void *data) {
    (void)flags; (void)count; (void)unitSize;
    Conn *c = conn(h);
    if (!c) return FAIL;
    c->packets++;
    Def *d = def(c, defineId, 0);
    Input in = load(c->input);
    if (!d || !in.exists) { unload(&in); exception(c, 1); return OK; }
    unload(&in);
    FILE *f = fopen(c->input, "rb");
    char buf[1024], **lines = NULL;
    int n = 0;
    while (f && fgets(buf, sizeof buf, f)) { trim(buf); lines = grow(lines, n, sizeof(char *)); lines[n++] = dup(buf); }
    if (f) fclose(f);
    for (int i = 0, at = 0; i < d->n; at += datum_size(d->d[i++].type)) {
        char key[300], line[600];
        int t = d->d[i].type, k = -1;
        if (obj > 1) snprintf(key, sizeof key, "@%u %s", obj, d->d[i].name);
        else snprintf(key, sizeof key, "%s", d->d[i].name);
        if (t == 5 || t == 6 || t == 9) snprintf(line, sizeof line, "%s=%.*s", key, datum_size(t), (char *)data + at);
        else { double x; memcpy(&x, (char *)data + at, 8); snprintf(line, sizeof line, "%s=%.15g", key, x); }
        size_t kl = strlen(key);
        for (int j = 0; j < n; j++)   /* the last such line, the one read */
            if (!strncasecmp(skipws(lines[j]), key, kl) && *skipws(skipws(lines[j]) + kl) == '=') k = j;
        if (k < 0) { lines = grow(lines, n, sizeof(char *)); k = n++; } else free(lines[k]);
        lines[k] = dup(line);
    }
    if ((f = fopen(c->input, "wb"))) { for (int k = 0; k < n; k++) fprintf(f, "%s\n", lines[k]); fclose(f); }
    for (int k = 0; k < n; k++) free(lines[k]);
    free(lines);
    return OK;
}

static const char *named(Named *list, int n, unsigned id) {
    for (int i = 0; i < n; i++) if (list[i].id == id) return list[i].name;
    return NULL;
}
static int name_it(Named **list, int *n, unsigned id, const char *name) {
    *list = grow(*list, *n, sizeof(Named));
    (*list)[(*n)++] = (Named){ id, dup(name) };
    return OK;
}

int SimConnect_MapClientEventToSimEvent(void *h, unsigned eventId, const char *name) {
    Conn *c = conn(h);
    if (!c) return FAIL;
    c->packets++;
    return name_it(&c->events, &c->nevents, eventId, name);
}

int SimConnect_TransmitClientEvent(void *h, unsigned obj, unsigned eventId, unsigned data, unsigned group, unsigned flags) {
    (void)obj; (void)group; (void)flags;
    Conn *c = conn(h);
    if (!c) return FAIL;
    c->packets++;
    const char *name = named(c->events, c->nevents, eventId);
    FILE *f = name && c->log[0] ? fopen(c->log, "a") : NULL;
    if (!name) exception(c, 2);
    if (f) { fprintf(f, "%s %u\n", name, data); fclose(f); }
    return OK;
}

int SimConnect_SubscribeToSystemEvent(void *h, unsigned eventId, const char *name) {
    Conn *c = conn(h);
    if (!c) return FAIL;
    c->packets++;
    return name_it(&c->subs, &c->nsubs, eventId, name);
}

/* Loading a plan makes it the active one, which its subscribers hear of. */
int SimConnect_FlightPlanLoad(void *h, const char *path) {
    Conn *c = conn(h);
    if (!c) return FAIL;
    c->packets++;
    char file[300];
    snprintf(file, sizeof file, "%s.pln", path);
    FILE *f = fopen(path, "rb");
    if (!f) f = fopen(file, "rb");
    if (!f) { exception(c, 3); return OK; }
    fclose(f);
    snprintf(c->plan, sizeof c->plan, "%s", path);
    for (int i = 0; i < c->nsubs; i++)
        if (!strcasecmp(c->subs[i].name, "FlightPlanActivated")) {
            unsigned char *b = queue(c, 6, 288);
            put32(b, 12, 0xFFFFFFFF); put32(b, 16, c->subs[i].id);
            puts_(b, 24, 260, c->plan);
        }
    return OK;
}

int SimConnect_RequestSystemState(void *h, unsigned req, const char *state) {
    Conn *c = conn(h);
    if (!c) return FAIL;
    c->packets++;
    unsigned char *b = queue(c, 15, 284);
    put32(b, 12, req);
    if (!strcasecmp(state, "FlightPlan")) puts_(b, 24, 260, c->plan);
    return OK;
}

int SimConnect_AddToFacilityDefinition(void *h, unsigned defineId, const char *name) {
    Conn *c = conn(h);
    if (!c) return FAIL;
    c->packets++;
    FacDef *d = NULL;
    for (int i = 0; i < c->nfacs; i++) if (c->facs[i].id == defineId) d = &c->facs[i];
    if (!d) { c->facs = grow(c->facs, c->nfacs, sizeof(FacDef)); d = &c->facs[c->nfacs++]; *d = (FacDef){ defineId, 0, NULL }; }
    d->f = grow(d->f, d->n, sizeof(char *));
    d->f[d->n++] = dup(name);
    return OK;
}

static const char *types[] = { "AIRPORT", "RUNWAY", "", "FREQUENCY", "HELIPAD", "APPROACH", "APPROACH_TRANSITION",
    "APPROACH_LEG", "FINAL_APPROACH_LEG", "", "DEPARTURE", "ARRIVAL", "RUNWAY_TRANSITION", "ENROUTE_TRANSITION",
    "TAXI_POINT", "TAXI_PARKING", "TAXI_PATH", "TAXI_NAME", "", "VOR", "NDB", "WAYPOINT", "ROUTE" };
static unsigned type_code(const char *t) {
    for (unsigned i = 0; i < sizeof types / sizeof *types; i++) if (!strcasecmp(types[i], t)) return i;
    return 0xFFFF;
}

/* A field's kind and size, as MsfsSim reads it: 'd' double, 'f' float, 's' text, else int32. */
static char kind(const char *type, const char *f, int *size) {
    static const char *doubles[] = { "LATITUDE", "LONGITUDE", "ALTITUDE", "VOR_LATITUDE", "VOR_LONGITUDE", "FIX_LATITUDE", "FIX_LONGITUDE" };
    static const char *floats[] = { "HEADING", "LENGTH", "WIDTH", "LOCALIZER", "ALTITUDE1", "BIAS_X", "BIAS_Z", "RADIUS" };
    static const char *texts[] = { "NEXT_ICAO", "NEXT_REGION", "PREV_ICAO", "PREV_REGION", "FIX_ICAO", "IAF_ICAO",
        "PRIMARY_ILS_ICAO", "PRIMARY_ILS_REGION", "SECONDARY_ILS_ICAO", "SECONDARY_ILS_REGION" };
    *size = 8;
    for (unsigned i = 0; i < sizeof doubles / sizeof *doubles; i++) if (!strcmp(f, doubles[i])) return 'd';
    for (unsigned i = 0; i < sizeof texts / sizeof *texts; i++) if (!strcmp(f, texts[i])) return 's';
    *size = 4;
    for (unsigned i = 0; i < sizeof floats / sizeof *floats; i++) if (!strcmp(f, floats[i])) return 'f';
    if (!strcmp(f, "NAME") && strcmp(type, "TAXI_PARKING")) {
        *size = !strcmp(type, "AIRPORT") || !strcmp(type, "ROUTE") || !strcmp(type, "TAXI_NAME") ? 32 : 8;
        return 's';
    }
    return 'i';
}

static int is(const char *f, const char *word) { return !strncmp(f, word, strlen(word)); }
/* Index just past the CLOSE matching the OPEN at i. */
static int block_end(FacDef *d, int i) {
    for (int depth = 0; i < d->n; i++)
        if (is(d->f[i], "OPEN ")) depth++;
        else if (is(d->f[i], "CLOSE ") && --depth == 0) return i + 1;
    return d->n;
}

/* One record's fields at the level opened at open, then each of its parts the definition opens. */
static void walk(Conn *c, unsigned req, FacDef *d, int open, Input *in, int r, int n) {
    const char *type = d->f[open] + 5;
    int end = block_end(d, open), bytes = 0, size;
    for (int i = open + 1; i < end - 1; i++)
        if (is(d->f[i], "OPEN ")) i = block_end(d, i) - 1;
        else { kind(type, d->f[i], &size); bytes += size; }
    unsigned char *b = queue(c, 28, 40 + bytes);
    put32(b, 12, req); put32(b, 16, r + 1); put32(b, 20, in->recs[r].parent + 1);
    put32(b, 24, type_code(type)); put32(b, 32, n);
    for (int i = open + 1, at = 40; i < end - 1; i++) {
        if (is(d->f[i], "OPEN ")) { i = block_end(d, i) - 1; continue; }
        char k = kind(type, d->f[i], &size);
        const char *v = field(&in->recs[r], d->f[i]);
        if (k == 'd') putd(b, at, v ? atof(v) : 0);
        else if (k == 'f') putf(b, at, v ? (float)atof(v) : 0);
        else if (k == 's') puts_(b, at, size, v);
        else put32(b, at, !v ? 0 : isalpha((unsigned char)*v) ? (unsigned)*v : (unsigned)strtoll(v, NULL, 10));
        at += size;
    }
    for (int i = open + 1; i < end - 1; i++) {
        if (!is(d->f[i], "OPEN ")) continue;
        for (int k = 0, part = 0; k < in->nrecs; k++)
            if (in->recs[k].parent == r && !strcasecmp(in->recs[k].type, d->f[i] + 5)) walk(c, req, d, i, in, k, part++);
        i = block_end(d, i) - 1;
    }
}

int SimConnect_RequestFacilityData(void *h, unsigned defineId, unsigned req, const char *icao, const char *region) {
    Conn *c = conn(h);
    if (!c) return FAIL;
    c->packets++;
    FacDef *d = NULL;
    for (int i = 0; i < c->nfacs; i++) if (c->facs[i].id == defineId) d = &c->facs[i];
    Input in = load(c->input);
    for (int r = 0; d && d->n && is(d->f[0], "OPEN ") && r < in.nrecs; r++) {
        Rec *x = &in.recs[r];
        if (x->depth == 0 && !strcasecmp(x->type, d->f[0] + 5) && x->icao && !strcasecmp(x->icao, icao)
            && (!region || !region[0] || (x->region && !strcasecmp(x->region, region)))) {
            walk(c, req, d, 0, &in, r, 0);
            break;
        }
    }
    unload(&in);
    put32(queue(c, 29, 16), 12, req);
    return OK;
}

/* Every facility of the kind, in one list: ident, region, position, then what the kind carries. */
int SimConnect_RequestFacilitiesList(void *h, unsigned type, unsigned req) {
    /* SimConnect's list types, with the message that carries each list. */
    static const char *kinds[] = { "AIRPORT", "WAYPOINT", "NDB", "VOR" };
    static const int sizes[] = { 36, 40, 44, 48 }, ids[] = { 18, 21, 20, 19 };
    Conn *c = conn(h);
    if (!c) return FAIL;
    c->packets++;
    if (type > 3) { exception(c, 4); return OK; }
    Input in = load(c->input);
    int n = 0;
    for (int r = 0; r < in.nrecs; r++) n += in.recs[r].depth == 0 && !strcasecmp(in.recs[r].type, kinds[type]);
    unsigned char *b = queue(c, ids[type], 28 + n * sizes[type]);
    put32(b, 12, req); put32(b, 16, n); put32(b, 20, 0); put32(b, 24, 1);
    unsigned char *rec = b + 28;
    for (int r = 0; r < in.nrecs; r++) {
        Rec *x = &in.recs[r];
        if (x->depth != 0 || strcasecmp(x->type, kinds[type])) continue;
        puts_(rec, 0, 6, x->icao); puts_(rec, 6, 3, x->region);
        putd(rec, 12, fieldd(x, "LATITUDE")); putd(rec, 20, fieldd(x, "LONGITUDE")); putd(rec, 28, fieldd(x, "ALTITUDE"));
        if (type > 0) putf(rec, 36, (float)fieldd(x, "MAGVAR"));
        if (type == 2 || type == 3) put32(rec, 40, (unsigned)fieldd(x, "FREQUENCY"));   /* Hz */
        if (type == 3) put32(rec, 44, (unsigned)fieldd(x, "FLAGS"));
        rec += sizes[type];
    }
    unload(&in);
    return OK;
}
