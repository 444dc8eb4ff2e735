/*
 * core.c: a plain stand-in for the maker's own native numerical library `core.dll`, which the plug-in calls
 * through App.Meshing.CoreNative and which the first commit does not hold. It is no rebuild of that library:
 * each function works its answer out plainly from its input (shortest paths along mesh edges, a triangle's
 * gradient from its three vertex values, conjugate gradients on the triangle fit, every triangle checked for
 * the nearest point, ...). Each result is allocated here and freed by its partner `Free...` function (or by
 * FreeArrayCpp for a bare array). The build compiles it with the system's C compiler (stubs/Stubs.csproj).
 */
#include <stdlib.h>
#include <string.h>
#include <math.h>

#ifndef M_PI
#define M_PI 3.14159265358979323846
#endif

#if defined(_WIN32)
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

/* ---- result layouts, read by MeshSolver through TraceData's structures ---- */

typedef struct { double *start; int startCount; double *end; int endCount; } Window;
typedef struct { double *first; int firstCount; double *second; int secondCount; int *third; int thirdCount;
                 int *fourth; int fourthCount; int *fifth; int fifthCount; } Batch;
typedef struct { double *first; int firstCount; double *second; int secondCount; double scale; double offset; } Pairing;
typedef struct { double *alpha; int alphaCount; double *beta; int betaCount; int *gamma; int gammaCount; } Triple;
typedef struct { double *values; int valueCount; int *indices; int indexCount; } Buffer;
typedef struct { double *low; int lowCount; double *high; int highCount; } Region;
typedef struct { double position[3]; int index; double normal[3]; } Vertex;
typedef struct { double *left; int leftCount; int *right; int rightCount; } Link;
typedef struct { double *start; int *middle; int *end; int depth; } Span3;
typedef struct { double *head; int headCount; } Cursor;
typedef struct { int *head; int *tail; int count1; int *mid; int *aux; int *aux2; int count2;
                 int *extra; int *extra2; int count3; } Chain;

/* ---- mesh helpers ---- */

typedef struct { int nv, nt; const double *v; const int *t; } Mesh;
typedef struct { double area; double n[3]; double g[3][3]; } TriGeo; /* g[k]: gradient of corner k's hat function */

static void *alloc(size_t n, size_t size) { return calloc(n > 0 ? n : 1, size); }
static double dot3(const double *a, const double *b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }
static void sub3(const double *a, const double *b, double *r) { r[0] = a[0] - b[0]; r[1] = a[1] - b[1]; r[2] = a[2] - b[2]; }
static void cross3(const double *a, const double *b, double *r)
{
    double x = a[1] * b[2] - a[2] * b[1], y = a[2] * b[0] - a[0] * b[2], z = a[0] * b[1] - a[1] * b[0];
    r[0] = x; r[1] = y; r[2] = z;
}
static double norm3(const double *a) { return sqrt(dot3(a, a)); }
static void unit3(double *a) { double l = norm3(a); if (l > 0) { a[0] /= l; a[1] /= l; a[2] /= l; } }

static Mesh make_mesh(const double *v, int vsize, const int *t, int tsize)
{
    Mesh m; m.nv = vsize / 3; m.nt = tsize / 3; m.v = v; m.t = t; return m;
}
static const double *P(const Mesh *m, int i) { return m->v + 3 * i; }
static int tri_ok(const Mesh *m, int t)
{
    for (int k = 0; k < 3; k++) if (m->t[3 * t + k] < 0 || m->t[3 * t + k] >= m->nv) return 0;
    return 1;
}

/* Area, unit normal and hat-function gradients of every triangle (zero for a degenerate one). */
static TriGeo *tri_geo(const Mesh *m)
{
    TriGeo *g = alloc(m->nt, sizeof(TriGeo));
    for (int t = 0; t < m->nt; t++) {
        if (!tri_ok(m, t)) continue;
        const double *p[3] = { P(m, m->t[3 * t]), P(m, m->t[3 * t + 1]), P(m, m->t[3 * t + 2]) };
        double e1[3], e2[3], n[3];
        sub3(p[1], p[0], e1); sub3(p[2], p[0], e2); cross3(e1, e2, n);
        double twice = norm3(n);
        if (twice <= 0) continue;
        g[t].area = twice / 2;
        for (int k = 0; k < 3; k++) g[t].n[k] = n[k] / twice;
        for (int k = 0; k < 3; k++) {
            double e[3];
            sub3(p[(k + 2) % 3], p[(k + 1) % 3], e); /* the edge facing corner k */
            cross3(g[t].n, e, g[t].g[k]);
            for (int c = 0; c < 3; c++) g[t].g[k][c] /= twice;
        }
    }
    return g;
}

static void tri_gradient(const Mesh *m, const TriGeo *g, int t, const double *f, double *out)
{
    out[0] = out[1] = out[2] = 0;
    if (g[t].area <= 0) return;
    for (int k = 0; k < 3; k++)
        for (int c = 0; c < 3; c++) out[c] += f[m->t[3 * t + k]] * g[t].g[k][c];
}

typedef struct { int a, b, t, k; } HalfEdge;
static int cmp_half(const void *x, const void *y)
{
    const HalfEdge *p = x, *q = y;
    if (p->a != q->a) return p->a < q->a ? -1 : 1;
    if (p->b != q->b) return p->b < q->b ? -1 : 1;
    return 0;
}

/* Each vertex's neighbours along edges, sorted: ring[start[v] .. start[v+1]). */
static void vertex_rings(const Mesh *m, int **start_out, int **ring_out)
{
    HalfEdge *e = alloc((size_t)6 * m->nt, sizeof(HalfEdge));
    int n = 0;
    for (int t = 0; t < m->nt; t++) {
        if (!tri_ok(m, t)) continue;
        for (int k = 0; k < 3; k++) {
            int a = m->t[3 * t + k], b = m->t[3 * t + (k + 1) % 3];
            if (a == b) continue;
            e[n].a = a; e[n].b = b; n++;
            e[n].a = b; e[n].b = a; n++;
        }
    }
    qsort(e, n, sizeof(HalfEdge), cmp_half);
    int *start = alloc(m->nv + 1, sizeof(int)), *ring = alloc(n, sizeof(int)), u = 0;
    for (int i = 0; i < n; i++) {
        if (i > 0 && e[i].a == e[i - 1].a && e[i].b == e[i - 1].b) continue;
        ring[u++] = e[i].b;
        start[e[i].a + 1]++;
    }
    for (int v = 0; v < m->nv; v++) start[v + 1] += start[v];
    free(e);
    *start_out = start; *ring_out = ring;
}

/* The triangles at each vertex and the vertex's corner in each: tris[start[v] .. start[v+1]). */
static void vertex_triangles(const Mesh *m, int **start_out, int **tris_out, int **corner_out)
{
    int *start = alloc(m->nv + 1, sizeof(int));
    for (int t = 0; t < m->nt; t++)
        if (tri_ok(m, t)) for (int k = 0; k < 3; k++) start[m->t[3 * t + k] + 1]++;
    for (int v = 0; v < m->nv; v++) start[v + 1] += start[v];
    int *fill = alloc(m->nv, sizeof(int)), *tris = alloc(start[m->nv], sizeof(int)), *corner = alloc(start[m->nv], sizeof(int));
    for (int t = 0; t < m->nt; t++) {
        if (!tri_ok(m, t)) continue;
        for (int k = 0; k < 3; k++) {
            int v = m->t[3 * t + k], at = start[v] + fill[v]++;
            tris[at] = t; corner[at] = k;
        }
    }
    free(fill);
    *start_out = start; *tris_out = tris; *corner_out = corner;
}

/* For each triangle edge k (corner k to corner k+1): the triangle across it and that triangle's edge, or -1. */
static void triangle_neighbours(const Mesh *m, int **tt_out, int **tti_out)
{
    int *tt = alloc((size_t)3 * m->nt, sizeof(int)), *tti = alloc((size_t)3 * m->nt, sizeof(int));
    HalfEdge *e = alloc((size_t)3 * m->nt, sizeof(HalfEdge));
    int n = 0;
    for (int i = 0; i < 3 * m->nt; i++) tt[i] = tti[i] = -1;
    for (int t = 0; t < m->nt; t++) {
        if (!tri_ok(m, t)) continue;
        for (int k = 0; k < 3; k++) {
            int a = m->t[3 * t + k], b = m->t[3 * t + (k + 1) % 3];
            e[n].a = a < b ? a : b; e[n].b = a < b ? b : a; e[n].t = t; e[n].k = k; n++;
        }
    }
    qsort(e, n, sizeof(HalfEdge), cmp_half);
    for (int i = 0; i < n;) {
        int j = i;
        while (j < n && e[j].a == e[i].a && e[j].b == e[i].b) j++;
        if (j - i == 2) {
            tt[3 * e[i].t + e[i].k] = e[i + 1].t; tti[3 * e[i].t + e[i].k] = e[i + 1].k;
            tt[3 * e[i + 1].t + e[i + 1].k] = e[i].t; tti[3 * e[i + 1].t + e[i + 1].k] = e[i].k;
        }
        i = j;
    }
    free(e);
    *tt_out = tt; *tti_out = tti;
}

/* Area-weighted vertex normals, not yet of unit length. */
static double *vertex_normals(const Mesh *m, const TriGeo *g)
{
    double *n = alloc((size_t)3 * m->nv, sizeof(double));
    for (int t = 0; t < m->nt; t++)
        for (int k = 0; k < 3 && g[t].area > 0; k++)
            for (int c = 0; c < 3; c++) n[3 * m->t[3 * t + k] + c] += g[t].area * g[t].n[c];
    return n;
}

/* The triangles around v in turning order (each one's next corner is the next one's previous corner).
   Returns their count; *closed says whether the fan goes all the way round. */
static int vertex_fan(const Mesh *m, const int *vts, const int *vt, const int *vc, int v, int *order, int *closed)
{
    int s = vts[v], k = vts[v + 1] - s, first = 0, count = 0;
    *closed = 0;
    if (k == 0) return 0;
    for (int i = 0; i < k; i++) { /* a triangle with no predecessor starts an open fan */
        int ai = m->t[3 * vt[s + i] + (vc[s + i] + 1) % 3], has = 0;
        for (int j = 0; j < k && !has; j++) has = m->t[3 * vt[s + j] + (vc[s + j] + 2) % 3] == ai;
        if (!has) { first = i; break; }
    }
    int cur = first;
    for (;;) {
        order[count++] = vt[s + cur];
        int bi = m->t[3 * vt[s + cur] + (vc[s + cur] + 2) % 3], next = -1;
        for (int j = 0; j < k; j++)
            if (m->t[3 * vt[s + j] + (vc[s + j] + 1) % 3] == bi) { next = j; break; }
        if (next == first) { *closed = count == k; break; }
        if (next < 0 || count >= k) break;
        cur = next;
    }
    return count;
}

/* Shortest paths along mesh edges from the sources (Dijkstra); unreached vertices get the largest distance reached. */
typedef struct { double d; int v; } HeapItem;
static void heap_push(HeapItem *h, int *n, double d, int v)
{
    int i = (*n)++;
    while (i > 0) { int p = (i - 1) / 2; if (h[p].d <= d) break; h[i] = h[p]; i = p; }
    h[i].d = d; h[i].v = v;
}
static HeapItem heap_pop(HeapItem *h, int *n)
{
    HeapItem top = h[0], last = h[--(*n)];
    int i = 0;
    for (;;) {
        int c = 2 * i + 1;
        if (c >= *n) break;
        if (c + 1 < *n && h[c + 1].d < h[c].d) c++;
        if (h[c].d >= last.d) break;
        h[i] = h[c]; i = c;
    }
    h[i] = last;
    return top;
}
static double *edge_distances(const Mesh *m, const int *start, const int *ring, const int *sources, int ns)
{
    double *d = alloc(m->nv, sizeof(double));
    for (int v = 0; v < m->nv; v++) d[v] = HUGE_VAL;
    HeapItem *h = alloc((size_t)start[m->nv] + ns + 1, sizeof(HeapItem));
    int n = 0;
    for (int i = 0; i < ns; i++)
        if (sources[i] >= 0 && sources[i] < m->nv && d[sources[i]] > 0) { d[sources[i]] = 0; heap_push(h, &n, 0, sources[i]); }
    while (n > 0) {
        HeapItem it = heap_pop(h, &n);
        if (it.d > d[it.v]) continue;
        for (int j = start[it.v]; j < start[it.v + 1]; j++) {
            double e[3];
            sub3(P(m, ring[j]), P(m, it.v), e);
            double nd = it.d + norm3(e);
            if (nd < d[ring[j]]) { d[ring[j]] = nd; heap_push(h, &n, nd, ring[j]); }
        }
    }
    free(h);
    double far = 0;
    for (int v = 0; v < m->nv; v++) if (d[v] != HUGE_VAL && d[v] > far) far = d[v];
    for (int v = 0; v < m->nv; v++) if (d[v] == HUGE_VAL) d[v] = far;
    return d;
}

/* Conjugate gradients on a symmetric positive semi-definite operator, from x, until |r| <= tol |b|. */
typedef void (*Operator)(const void *ctx, const double *x, double *y);
static void conjugate_gradients(Operator op, const void *ctx, int n, const double *b, double *x, int maxit, double tol)
{
    double *r = alloc(n, sizeof(double)), *p = alloc(n, sizeof(double)), *q = alloc(n, sizeof(double));
    double rr = 0, bb = 0;
    op(ctx, x, q);
    for (int i = 0; i < n; i++) { r[i] = b[i] - q[i]; p[i] = r[i]; rr += r[i] * r[i]; bb += b[i] * b[i]; }
    double stop = tol * tol * bb;
    for (int it = 0; it < maxit && rr > stop && rr > 0; it++) {
        op(ctx, p, q);
        double pq = 0;
        for (int i = 0; i < n; i++) pq += p[i] * q[i];
        if (pq <= 0) break;
        double alpha = rr / pq, rr2 = 0;
        for (int i = 0; i < n; i++) { x[i] += alpha * p[i]; r[i] -= alpha * q[i]; rr2 += r[i] * r[i]; }
        for (int i = 0; i < n; i++) p[i] = r[i] + rr2 / rr * p[i];
        rr = rr2;
    }
    free(r); free(p); free(q);
}

/* The fit of a vertex scalar's triangle gradients to a triangle field, sum of w_t A_t |grad f - X_t|^2,
   plus gw times each group's spread about its mean; fixed vertices keep their values. */
typedef struct {
    const Mesh *m; const TriGeo *g; const double *w; const unsigned char *fixed;
    double gw; const int *group; const int *groupStart; int groups;
} Fit;

static void fit_apply(const void *ctx, const double *x, double *y)
{
    const Fit *f = ctx;
    const Mesh *m = f->m;
    memset(y, 0, sizeof(double) * m->nv);
    for (int t = 0; t < m->nt; t++) {
        if (f->g[t].area <= 0) continue;
        double grad[3] = { 0, 0, 0 }, s = f->g[t].area * (f->w ? f->w[t] : 1);
        for (int k = 0; k < 3; k++) {
            int v = m->t[3 * t + k];
            double xv = f->fixed && f->fixed[v] ? 0 : x[v];
            for (int c = 0; c < 3; c++) grad[c] += xv * f->g[t].g[k][c];
        }
        for (int k = 0; k < 3; k++) y[m->t[3 * t + k]] += s * dot3(f->g[t].g[k], grad);
    }
    for (int gi = 0; gi < f->groups; gi++) {
        int a = f->groupStart[gi], b = f->groupStart[gi + 1];
        if (b <= a) continue;
        double mean = 0;
        for (int i = a; i < b; i++) mean += f->fixed && f->fixed[f->group[i]] ? 0 : x[f->group[i]];
        mean /= b - a;
        for (int i = a; i < b; i++) y[f->group[i]] += f->gw * ((f->fixed && f->fixed[f->group[i]] ? 0 : x[f->group[i]]) - mean);
    }
    if (f->fixed) for (int v = 0; v < m->nv; v++) if (f->fixed[v]) y[v] = 0;
}

/* Fits x (starting from its values) so that sign * X is its gradient field. */
static void fit_solve(Fit *f, const double *X, double sign, double *x, int maxit, double tol)
{
    const Mesh *m = f->m;
    double *b = alloc(m->nv, sizeof(double)), *ax = alloc(m->nv, sizeof(double)), *dx = alloc(m->nv, sizeof(double));
    for (int t = 0; t < m->nt; t++) {
        if (f->g[t].area <= 0) continue;
        double s = sign * f->g[t].area * (f->w ? f->w[t] : 1);
        for (int k = 0; k < 3; k++) b[m->t[3 * t + k]] += s * dot3(f->g[t].g[k], X + 3 * t);
    }
    const unsigned char *fixed = f->fixed;
    f->fixed = NULL;
    fit_apply(f, x, ax);
    f->fixed = fixed;
    for (int v = 0; v < m->nv; v++) b[v] = fixed && fixed[v] ? 0 : b[v] - ax[v];
    conjugate_gradients(fit_apply, f, m->nv, b, dx, maxit, tol);
    for (int v = 0; v < m->nv; v++) x[v] += dx[v];
    free(b); free(ax); free(dx);
}

static void shift_to_zero(double *x, int n)
{
    double low = HUGE_VAL;
    for (int i = 0; i < n; i++) if (x[i] < low) low = x[i];
    for (int i = 0; i < n; i++) x[i] -= low;
}

/* The ends of each boundary edge (no triangle across) of the triangles that `take` accepts. */
static int *boundary_vertices(const Mesh *m, const int *tt, const unsigned char *take, int *count)
{
    unsigned char *mark = alloc(m->nv, 1);
    for (int t = 0; t < m->nt; t++)
        for (int k = 0; k < 3 && take[t]; k++)
            if (tt[3 * t + k] < 0) mark[m->t[3 * t + k]] = mark[m->t[3 * t + (k + 1) % 3]] = 1;
    int n = 0;
    for (int v = 0; v < m->nv; v++) n += mark[v];
    int *list = alloc(n, sizeof(int));
    n = 0;
    for (int v = 0; v < m->nv; v++) if (mark[v]) list[n++] = v;
    free(mark);
    *count = n;
    return list;
}

/* Unit direction in the triangle's plane from its corner opposite edge k out across that edge. */
static void edge_outward(const Mesh *m, int t, int k, double *out)
{
    const double *a = P(m, m->t[3 * t + k]), *b = P(m, m->t[3 * t + (k + 1) % 3]), *c = P(m, m->t[3 * t + (k + 2) % 3]);
    double e[3], w[3];
    sub3(b, a, e); sub3(c, a, w);
    double ee = dot3(e, e), s = ee > 0 ? dot3(w, e) / ee : 0;
    for (int i = 0; i < 3; i++) out[i] = -(w[i] - s * e[i]);
    unit3(out);
}

/* The gradient of the edge distance from the sources in each triangle, or of the height where there are none. */
static double *field_from_sources(const Mesh *m, const TriGeo *g, const int *sources, int ns)
{
    double *X = alloc((size_t)3 * m->nt, sizeof(double)), *f;
    if (ns > 0) {
        int *start, *ring;
        vertex_rings(m, &start, &ring);
        f = edge_distances(m, start, ring, sources, ns);
        free(start); free(ring);
    } else {
        f = alloc(m->nv, sizeof(double));
        for (int v = 0; v < m->nv; v++) f[v] = P(m, v)[2];
    }
    for (int t = 0; t < m->nt; t++) tri_gradient(m, g, t, f, X + 3 * t);
    free(f);
    return X;
}

/* ---- array helpers: sums, and the last array each sum was given ---- */

static int *lastSum, lastSumCount, *lastVectorSum, lastVectorSumCount;

static int sum_and_keep(const int *a, int n, int **kept, int *keptCount)
{
    long long s = 0;
    free(*kept);
    *kept = alloc(n, sizeof(int));
    *keptCount = n > 0 ? n : 0;
    for (int i = 0; i < n; i++) { s += a[i]; (*kept)[i] = a[i]; }
    return (int)s;
}
static int *copy_kept(const int *kept, int keptCount, int *outSize)
{
    int *r = alloc(keptCount, sizeof(int));
    if (keptCount > 0) memcpy(r, kept, sizeof(int) * keptCount);
    *outSize = keptCount;
    return r;
}

EXPORT void FreeArrayCpp(void *array) { free(array); }
EXPORT int SumArrayCpp(const int *array, int size) { return sum_and_keep(array, size, &lastSum, &lastSumCount); }
EXPORT int SumEigenVectorCpp(const int *data, int size) { return sum_and_keep(data, size, &lastVectorSum, &lastVectorSumCount); }
EXPORT int *AllocateAndReturnArrayCpp(int *outSize) { return copy_kept(lastSum, lastSumCount, outSize); }
EXPORT int *AllocateAndReturnArrayFromEigenVectorCpp(int *outSize) { return copy_kept(lastVectorSum, lastVectorSumCount, outSize); }

/* ---- geodesic distances: shortest paths along the mesh edges ---- */

typedef struct { Mesh m; double *v; int *t; int *start; int *ring; } HeatData;

EXPORT void *CreateHeatData(const double *vertices, int vertexSize, const int *triangles, int triangleSize)
{
    HeatData *h = alloc(1, sizeof(HeatData));
    h->v = alloc(vertexSize, sizeof(double));
    h->t = alloc(triangleSize, sizeof(int));
    if (vertexSize > 0) memcpy(h->v, vertices, sizeof(double) * vertexSize);
    if (triangleSize > 0) memcpy(h->t, triangles, sizeof(int) * triangleSize);
    h->m = make_mesh(h->v, vertexSize, h->t, triangleSize);
    vertex_rings(&h->m, &h->start, &h->ring);
    return h;
}

EXPORT void FreeHeatData(void *heatData)
{
    HeatData *h = heatData;
    if (!h) return;
    free(h->v); free(h->t); free(h->start); free(h->ring); free(h);
}

EXPORT double *CalculateHeatGeodesicDistanceWithPrecompute(void *heatData, const int *sources, int sourceSize, int *outSize)
{
    HeatData *h = heatData;
    *outSize = h->m.nv;
    return edge_distances(&h->m, h->start, h->ring, sources, sourceSize);
}

EXPORT double *CalculateHeatGeodesicDistance(const double *vertices, int vertexSize, const int *triangles, int triangleSize,
                                             const int *sources, int sourceSize, int *outSize)
{
    HeatData *h = CreateHeatData(vertices, vertexSize, triangles, triangleSize);
    double *d = CalculateHeatGeodesicDistanceWithPrecompute(h, sources, sourceSize, outSize);
    FreeHeatData(h);
    return d;
}

/* ---- gradients, divergence, vertex areas ---- */

/* Per triangle: the gradient of the vertex values, and the normal crossed with it (along the level line);
   both of unit length when `normalise` is set. */
EXPORT Window *CalculateScalarGradient(const double *vertices, int vertexSize, const int *triangles, int triangleSize,
                                       const double *function, int normalise)
{
    Mesh m = make_mesh(vertices, vertexSize, triangles, triangleSize);
    TriGeo *g = tri_geo(&m);
    Window *w = alloc(1, sizeof(Window));
    w->start = alloc((size_t)3 * m.nt, sizeof(double));
    w->end = alloc((size_t)3 * m.nt, sizeof(double));
    w->startCount = w->endCount = 3 * m.nt;
    for (int t = 0; t < m.nt; t++) {
        double *gr = w->start + 3 * t, *along = w->end + 3 * t;
        tri_gradient(&m, g, t, function, gr);
        if (normalise) unit3(gr);
        cross3(g[t].n, gr, along);
    }
    free(g);
    return w;
}

EXPORT void FreeScalarGradientResult(Window *w) { if (w) { free(w->start); free(w->end); free(w); } }

/* Per vertex: the integrated divergence of the triangle field (minus the sum over its triangles of
   area * hat gradient . field), and the field's index there: its turns round the vertex's closed fan of
   triangles, measured in the vertex's tangent plane (0 on the border). */
EXPORT Buffer *CalculateGradientDivergence(const double *vertices, int vertexSize, const int *triangles, int triangleSize,
                                           const double *field)
{
    Mesh m = make_mesh(vertices, vertexSize, triangles, triangleSize);
    TriGeo *g = tri_geo(&m);
    Buffer *b = alloc(1, sizeof(Buffer));
    b->values = alloc(m.nv, sizeof(double));
    b->indices = alloc(m.nv, sizeof(int));
    b->valueCount = b->indexCount = m.nv;
    for (int t = 0; t < m.nt; t++)
        for (int k = 0; k < 3 && g[t].area > 0; k++)
            b->values[m.t[3 * t + k]] -= g[t].area * dot3(g[t].g[k], field + 3 * t);
    int *vts, *vt, *vc;
    vertex_triangles(&m, &vts, &vt, &vc);
    double *nrm = vertex_normals(&m, g);
    int *fan = alloc(m.nt, sizeof(int));
    for (int v = 0; v < m.nv; v++) {
        int closed, k = vertex_fan(&m, vts, vt, vc, v, fan, &closed);
        if (!closed || k == 0) continue;
        double *n = nrm + 3 * v, e1[3], e2[3], axis[3] = { 0, 0, 0 };
        unit3(n);
        int a = fabs(n[0]) < fabs(n[1]) ? (fabs(n[0]) < fabs(n[2]) ? 0 : 2) : (fabs(n[1]) < fabs(n[2]) ? 1 : 2);
        axis[a] = 1;
        cross3(n, axis, e1); unit3(e1); cross3(n, e1, e2);
        double turn = 0, prev = 0, first = 0;
        for (int i = 0; i <= k; i++) {
            const double *x = field + 3 * fan[i % k];
            double ang = atan2(dot3(x, e2), dot3(x, e1));
            if (i == 0) first = ang;
            else {
                double d = ang - prev;
                while (d > M_PI) d -= 2 * M_PI;
                while (d <= -M_PI) d += 2 * M_PI;
                turn += d;
            }
            prev = i == k ? first : ang;
        }
        b->indices[v] = (int)lround(turn / (2 * M_PI));
    }
    free(fan); free(nrm); free(vts); free(vt); free(vc); free(g);
    return b;
}

EXPORT void FreeDivergenceInfo(Buffer *b) { if (b) { free(b->values); free(b->indices); free(b); } }

/* A third of each triangle's area to each of its corners. */
EXPORT double *CalculateVertexAreas(const double *vertexPositions, int vertexSize, const int *triangles, int triangleSize)
{
    Mesh m = make_mesh(vertexPositions, vertexSize, triangles, triangleSize);
    TriGeo *g = tri_geo(&m);
    double *a = alloc(m.nv, sizeof(double));
    for (int t = 0; t < m.nt; t++)
        for (int k = 0; k < 3 && g[t].area > 0; k++) a[m.t[3 * t + k]] += g[t].area / 3;
    free(g);
    return a;
}

/* ---- closest point: every triangle checked ---- */

static void closest_on_triangle(const double *p, const double *a, const double *b, const double *c, double *out)
{
    double ab[3], ac[3], ap[3], bp[3], cp[3];
    sub3(b, a, ab); sub3(c, a, ac); sub3(p, a, ap);
    double d1 = dot3(ab, ap), d2 = dot3(ac, ap);
    if (d1 <= 0 && d2 <= 0) { memcpy(out, a, 3 * sizeof(double)); return; }
    sub3(p, b, bp);
    double d3 = dot3(ab, bp), d4 = dot3(ac, bp);
    if (d3 >= 0 && d4 <= d3) { memcpy(out, b, 3 * sizeof(double)); return; }
    double vc = d1 * d4 - d3 * d2;
    if (vc <= 0 && d1 >= 0 && d3 <= 0) {
        double s = d1 / (d1 - d3);
        for (int i = 0; i < 3; i++) out[i] = a[i] + s * ab[i];
        return;
    }
    sub3(p, c, cp);
    double d5 = dot3(ab, cp), d6 = dot3(ac, cp);
    if (d6 >= 0 && d5 <= d6) { memcpy(out, c, 3 * sizeof(double)); return; }
    double vb = d5 * d2 - d1 * d6;
    if (vb <= 0 && d2 >= 0 && d6 <= 0) {
        double s = d2 / (d2 - d6);
        for (int i = 0; i < 3; i++) out[i] = a[i] + s * ac[i];
        return;
    }
    double va = d3 * d6 - d5 * d4;
    if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) {
        double s = (d4 - d3) / ((d4 - d3) + (d5 - d6));
        for (int i = 0; i < 3; i++) out[i] = b[i] + s * (c[i] - b[i]);
        return;
    }
    double den = 1 / (va + vb + vc), v = vb * den, w = vc * den;
    for (int i = 0; i < 3; i++) out[i] = a[i] + ab[i] * v + ac[i] * w;
}

/* The nearest point of the nearest triangle, its index and unit normal; index -1 (and the query point)
   when no triangle lies within searchDistance. */
EXPORT Vertex *MeshClosestPoint(const double *vertices, int vertexSize, const int *triangles, int triangleSize,
                                const double *inputPoint, double searchDistance)
{
    Mesh m = make_mesh(vertices, vertexSize, triangles, triangleSize);
    TriGeo *g = tri_geo(&m);
    Vertex *r = alloc(1, sizeof(Vertex));
    double best = HUGE_VAL;
    r->index = -1;
    memcpy(r->position, inputPoint, 3 * sizeof(double));
    for (int t = 0; t < m.nt; t++) {
        if (!tri_ok(&m, t)) continue;
        double q[3], d[3];
        closest_on_triangle(inputPoint, P(&m, m.t[3 * t]), P(&m, m.t[3 * t + 1]), P(&m, m.t[3 * t + 2]), q);
        sub3(q, inputPoint, d);
        double dist = norm3(d);
        if (dist < best && dist <= searchDistance) {
            best = dist; r->index = t;
            memcpy(r->position, q, 3 * sizeof(double));
            memcpy(r->normal, g[t].n, 3 * sizeof(double));
        }
    }
    free(g);
    return r;
}

EXPORT void FreeClosestPointResult(Vertex *r) { free(r); }

/* ---- scalar fields from triangle fields ---- */

/* The vertex scalar whose gradient best fits the field taken backwards (L f = div X, L the cotangent
   Laplacian); lowest value 0. */
EXPORT double *ParameterizeVectorField(const double *vertexPositions, int vertexSize, const int *triangles, int triangleSize,
                                       const double *vectorField)
{
    Mesh m = make_mesh(vertexPositions, vertexSize, triangles, triangleSize);
    TriGeo *g = tri_geo(&m);
    Fit f = { &m, g, NULL, NULL, 0, NULL, NULL, 0 };
    double *x = alloc(m.nv, sizeof(double));
    fit_solve(&f, vectorField, -1, x, 10 * m.nv + 100, 1e-10);
    shift_to_zero(x, m.nv);
    free(g);
    return x;
}

/* From the initial values, at most maxIterations conjugate-gradient steps (to the relative tolerance)
   towards the vertex scalar whose gradient fits the field, each triangle weighted, the listed vertices
   kept. Low: the scalar; High: each triangle's remaining misfit |grad f - X|. */
EXPORT Region *OptimizeScalar(const double *vertices, int vertexSize, const int *triangles, int triangleSize,
                              const double *field, const double *initial, const int *fixedVertices, int fixedCount,
                              int maxIterations, double tolerance, const double *triangleWeights)
{
    Mesh m = make_mesh(vertices, vertexSize, triangles, triangleSize);
    TriGeo *g = tri_geo(&m);
    unsigned char *fixed = alloc(m.nv, 1);
    for (int i = 0; i < fixedCount; i++) if (fixedVertices[i] >= 0 && fixedVertices[i] < m.nv) fixed[fixedVertices[i]] = 1;
    if (fixedCount == 0 && m.nv > 0) fixed[0] = 1; /* with nothing held, the fit is only known up to a constant: hold the first vertex */
    Region *r = alloc(1, sizeof(Region));
    r->low = alloc(m.nv, sizeof(double));
    r->high = alloc(m.nt, sizeof(double));
    r->lowCount = m.nv; r->highCount = m.nt;
    memcpy(r->low, initial, sizeof(double) * m.nv);
    Fit f = { &m, g, triangleWeights, fixed, 0, NULL, NULL, 0 };
    fit_solve(&f, field, 1, r->low, maxIterations, tolerance);
    for (int t = 0; t < m.nt; t++) {
        double gr[3], d[3];
        tri_gradient(&m, g, t, r->low, gr);
        sub3(gr, field + 3 * t, d);
        r->high[t] = norm3(d);
    }
    free(fixed); free(g);
    return r;
}

EXPORT void FreeOptimizeScalarResult(Region *r) { if (r) { free(r->low); free(r->high); free(r); } }

/* The field, smoothed by three steps of mixing in `step` of its neighbours' mean, fitted backwards as in
   ParameterizeVectorField with each group of vertices drawn to one value (weight); lowest value 0. The labels
   mark with 1 the triangles where the fit's gradient runs within acos(threshold) of the field's backward
   direction, else 0. */
EXPORT Link *initialScalarGuessFromVectorField(const double *vertices, int vertexSize, const int *triangles, int triangleSize,
                                               const double *field, double weight, double threshold, double step,
                                               const int *groupVertices, int groupVertexCount, const int *groupSizes, int groupCount)
{
    Mesh m = make_mesh(vertices, vertexSize, triangles, triangleSize);
    TriGeo *g = tri_geo(&m);
    int *tt, *tti;
    triangle_neighbours(&m, &tt, &tti);
    double *X = alloc((size_t)3 * m.nt, sizeof(double)), *Y = alloc((size_t)3 * m.nt, sizeof(double));
    memcpy(X, field, sizeof(double) * 3 * m.nt);
    for (int it = 0; it < 3; it++) {
        for (int t = 0; t < m.nt; t++) {
            double mean[3] = { 0, 0, 0 };
            int n = 0;
            for (int k = 0; k < 3; k++)
                if (tt[3 * t + k] >= 0) { n++; for (int c = 0; c < 3; c++) mean[c] += X[3 * tt[3 * t + k] + c]; }
            for (int c = 0; c < 3; c++) Y[3 * t + c] = n > 0 ? (1 - step) * X[3 * t + c] + step * mean[c] / n : X[3 * t + c];
        }
        memcpy(X, Y, sizeof(double) * 3 * m.nt);
    }
    int *group = alloc(groupVertexCount, sizeof(int)), *groupStart = alloc(groupCount + 1, sizeof(int)), used = 0, kept = 0;
    for (int gi = 0; gi < groupCount; gi++) {
        for (int i = 0; i < groupSizes[gi] && used + i < groupVertexCount; i++) {
            int v = groupVertices[used + i];
            if (v >= 0 && v < m.nv) group[kept++] = v;
        }
        used += groupSizes[gi];
        groupStart[gi + 1] = kept;
    }
    Link *l = alloc(1, sizeof(Link));
    l->left = alloc(m.nv, sizeof(double));
    l->right = alloc(m.nt, sizeof(int));
    l->leftCount = m.nv; l->rightCount = m.nt;
    Fit f = { &m, g, NULL, NULL, weight, group, groupStart, groupCount };
    fit_solve(&f, X, -1, l->left, 10 * m.nv + 100, 1e-10);
    shift_to_zero(l->left, m.nv);
    for (int t = 0; t < m.nt; t++) {
        double gr[3], back[3] = { -X[3 * t], -X[3 * t + 1], -X[3 * t + 2] };
        tri_gradient(&m, g, t, l->left, gr);
        double len = norm3(gr) * norm3(back);
        l->right[t] = len > 0 && dot3(gr, back) / len >= threshold;
    }
    free(group); free(groupStart); free(X); free(Y); free(tt); free(tti); free(g);
    return l;
}

EXPORT void FreeInitialScalarGuessResult(Link *l) { if (l) { free(l->left); free(l->right); free(l); } }

/* Per vertex with a lower or a higher value than all its neighbours, or (inside the mesh) whose ring of
   neighbours turns from higher to lower four or more times: its value, the vertex and the kind
   (0 minimum, 1 saddle, 2 maximum). Equal values are ordered by vertex index. */
EXPORT Span3 *AnalyzeMorsePoints(const double *vertices, int vertexSize, const int *triangles, int triangleSize,
                                 const double *scalarValues)
{
    Mesh m = make_mesh(vertices, vertexSize, triangles, triangleSize);
    int *start, *ring, *vts, *vt, *vc;
    vertex_rings(&m, &start, &ring);
    vertex_triangles(&m, &vts, &vt, &vc);
    Span3 *s = alloc(1, sizeof(Span3));
    s->start = alloc(m.nv, sizeof(double));
    s->middle = alloc(m.nv, sizeof(int));
    s->end = alloc(m.nv, sizeof(int));
    int *fan = alloc(m.nt, sizeof(int));
#define ABOVE(u, v) (scalarValues[u] > scalarValues[v] || (scalarValues[u] == scalarValues[v] && (u) > (v)))
    for (int v = 0; v < m.nv; v++) {
        int above = 0, below = 0, kind = -1;
        for (int j = start[v]; j < start[v + 1]; j++) { if (ABOVE(ring[j], v)) above++; else below++; }
        if (above + below == 0) continue;
        if (below == 0) kind = 0;
        else if (above == 0) kind = 2;
        else {
            int closed, k = vertex_fan(&m, vts, vt, vc, v, fan, &closed), changes = 0;
            for (int i = 0; closed && i < k; i++) {
                int t0 = fan[i], t1 = fan[(i + 1) % k], a0 = -1, a1 = -1;
                for (int c = 0; c < 3; c++) {
                    if (m.t[3 * t0 + c] == v) a0 = m.t[3 * t0 + (c + 1) % 3];
                    if (m.t[3 * t1 + c] == v) a1 = m.t[3 * t1 + (c + 1) % 3];
                }
                changes += ABOVE(a0, v) != ABOVE(a1, v);
            }
            if (changes >= 4) kind = 1;
        }
        if (kind < 0) continue;
        s->start[s->depth] = scalarValues[v];
        s->middle[s->depth] = v;
        s->end[s->depth] = kind;
        s->depth++;
    }
#undef ABOVE
    free(fan); free(start); free(ring); free(vts); free(vt); free(vc);
    return s;
}

EXPORT void FreeMorseInfoResult(Span3 *s) { if (s) { free(s->start); free(s->middle); free(s->end); free(s); } }

/* ---- triangle fields ---- */

static Triple *field_map(const Mesh *m, const TriGeo *g, const int *sources, int ns)
{
    Triple *r = alloc(1, sizeof(Triple));
    r->alpha = field_from_sources(m, g, sources, ns);
    r->beta = vertex_normals(m, g);
    r->alphaCount = 3 * m->nt; r->betaCount = 3 * m->nv;
    return r;
}

/* From the per-triangle border labels (3: border with the surface below it, 4: border with the surface above it,
   1 and 2: other borders, 0: none): the gradient of the edge distance from the label-4 borders (of the height
   where there are none), the vertex normals, and the border vertices of labels 3, 4, and 1 or 2. */
EXPORT Batch *initialVectorFieldMap(const double *vertices, int vertexSize, const int *triangles, int triangleSize,
                                    const int *labels, int labelCount)
{
    Mesh m = make_mesh(vertices, vertexSize, triangles, triangleSize);
    TriGeo *g = tri_geo(&m);
    int *tt, *tti;
    triangle_neighbours(&m, &tt, &tti);
    unsigned char *take = alloc(m.nt, 1);
    Batch *b = alloc(1, sizeof(Batch));
    for (int t = 0; t < m.nt; t++) take[t] = t < labelCount && labels[t] == 3;
    b->third = boundary_vertices(&m, tt, take, &b->thirdCount);
    for (int t = 0; t < m.nt; t++) take[t] = t < labelCount && labels[t] == 4;
    b->fourth = boundary_vertices(&m, tt, take, &b->fourthCount);
    for (int t = 0; t < m.nt; t++) take[t] = t < labelCount && (labels[t] == 1 || labels[t] == 2);
    b->fifth = boundary_vertices(&m, tt, take, &b->fifthCount);
    Triple *f = field_map(&m, g, b->fourth, b->fourthCount);
    b->first = f->alpha; b->firstCount = f->alphaCount;
    b->second = f->beta; b->secondCount = f->betaCount;
    free(f); free(take); free(tt); free(tti); free(g);
    return b;
}

EXPORT void FreeInitialVectorFieldMapResult(Batch *b)
{
    if (b) { free(b->first); free(b->second); free(b->third); free(b->fourth); free(b->fifth); free(b); }
}

/* As initialVectorFieldMap, with the ambiguous borders (label 1) settled edge by edge: a border edge whose
   outward direction points down by more than innerAngle (radians) joins the label-4 borders. Gamma: the
   border vertices the distance is taken from. */
EXPORT Triple *initialVectorFieldMapAmbigBoundaries(const double *verts, int vsize, const int *triangles, int tsize,
                                                    const int *labels, int labelCount, double innerAngle)
{
    Mesh m = make_mesh(verts, vsize, triangles, tsize);
    TriGeo *g = tri_geo(&m);
    int *tt, *tti;
    triangle_neighbours(&m, &tt, &tti);
    unsigned char *mark = alloc(m.nv, 1);
    for (int t = 0; t < m.nt; t++) {
        int label = t < labelCount ? labels[t] : 0;
        for (int k = 0; k < 3; k++) {
            if (tt[3 * t + k] >= 0 || (label != 4 && label != 1)) continue;
            double o[3];
            edge_outward(&m, t, k, o);
            if (label == 4 || -o[2] > sin(innerAngle)) mark[m.t[3 * t + k]] = mark[m.t[3 * t + (k + 1) % 3]] = 1;
        }
    }
    int ns = 0;
    int *sources = alloc(m.nv, sizeof(int));
    for (int v = 0; v < m.nv; v++) if (mark[v]) sources[ns++] = v;
    Triple *r = field_map(&m, g, sources, ns);
    r->gamma = sources; r->gammaCount = ns;
    free(mark); free(tt); free(tti); free(g);
    return r;
}

EXPORT void FreeInitialMapAmbigBoundariesResult(Triple *r) { if (r) { free(r->alpha); free(r->beta); free(r->gamma); free(r); } }

/* Combs the triangle field: each vector turned to rise with (edge distance from the current borders minus
   edge distance from the reference borders), or, with neither, to agree with its neighbour in a walk over the
   triangles; along border edges whose ends are both polite vertices the part across the edge is taken out; then
   three steps of averaging each unit vector with its neighbours. First: the field per triangle; Second: per vertex
   (area-weighted); Scale: the mean length of the neighbourhood averages of the unit field (1: all aligned);
   Offset: the share of triangles turned round. */
EXPORT Pairing *combedVectorFieldMap(const double *vertices, int vertexSize, const int *triangles,
                                     const double *field, int fieldSize, const int *refBoundaries, int refBoundarySize,
                                     const int *curBoundaries, int curBoundarySize, const int *politeVertices, int politeVertSize)
{
    Mesh m = make_mesh(vertices, vertexSize, triangles, fieldSize);
    TriGeo *g = tri_geo(&m);
    int *tt, *tti, *start, *ring, flipped = 0;
    triangle_neighbours(&m, &tt, &tti);
    vertex_rings(&m, &start, &ring);
    double *X = alloc((size_t)3 * m.nt, sizeof(double)), *Y = alloc((size_t)3 * m.nt, sizeof(double));
    memcpy(X, field, sizeof(double) * 3 * m.nt);
    if (refBoundarySize > 0 || curBoundarySize > 0) {
        double *r = alloc(m.nv, sizeof(double));
        if (curBoundarySize > 0) {
            double *d = edge_distances(&m, start, ring, curBoundaries, curBoundarySize);
            for (int v = 0; v < m.nv; v++) r[v] += d[v];
            free(d);
        }
        if (refBoundarySize > 0) {
            double *d = edge_distances(&m, start, ring, refBoundaries, refBoundarySize);
            for (int v = 0; v < m.nv; v++) r[v] -= d[v];
            free(d);
        }
        for (int t = 0; t < m.nt; t++) {
            double gr[3];
            tri_gradient(&m, g, t, r, gr);
            if (dot3(gr, X + 3 * t) < 0) { flipped++; for (int c = 0; c < 3; c++) X[3 * t + c] = -X[3 * t + c]; }
        }
        free(r);
    } else {
        unsigned char *seen = alloc(m.nt, 1);
        int *queue = alloc(m.nt, sizeof(int));
        for (int s = 0; s < m.nt; s++) {
            if (seen[s]) continue;
            int head = 0, tail = 0;
            queue[tail++] = s; seen[s] = 1;
            while (head < tail) {
                int t = queue[head++];
                for (int k = 0; k < 3; k++) {
                    int u = tt[3 * t + k];
                    if (u < 0 || seen[u]) continue;
                    seen[u] = 1; queue[tail++] = u;
                    if (dot3(X + 3 * u, X + 3 * t) < 0) { flipped++; for (int c = 0; c < 3; c++) X[3 * u + c] = -X[3 * u + c]; }
                }
            }
        }
        free(seen); free(queue);
    }
    unsigned char *polite = alloc(m.nv, 1);
    for (int i = 0; i < politeVertSize; i++) if (politeVertices[i] >= 0 && politeVertices[i] < m.nv) polite[politeVertices[i]] = 1;
    for (int t = 0; t < m.nt; t++)
        for (int k = 0; k < 3; k++) {
            if (tt[3 * t + k] >= 0 || !polite[m.t[3 * t + k]] || !polite[m.t[3 * t + (k + 1) % 3]]) continue;
            double o[3];
            edge_outward(&m, t, k, o);
            double across = dot3(X + 3 * t, o);
            for (int c = 0; c < 3; c++) X[3 * t + c] -= across * o[c];
        }
    for (int t = 0; t < m.nt; t++) unit3(X + 3 * t);
    double scale = 0;
    for (int it = 0; it < 3; it++) {
        scale = 0;
        for (int t = 0; t < m.nt; t++) {
            int n = 1;
            for (int c = 0; c < 3; c++) Y[3 * t + c] = X[3 * t + c];
            for (int k = 0; k < 3; k++)
                if (tt[3 * t + k] >= 0) { n++; for (int c = 0; c < 3; c++) Y[3 * t + c] += X[3 * tt[3 * t + k] + c]; }
            scale += norm3(Y + 3 * t) / n;
            double across = dot3(Y + 3 * t, g[t].n);
            for (int c = 0; c < 3; c++) Y[3 * t + c] -= across * g[t].n[c];
            unit3(Y + 3 * t);
        }
        memcpy(X, Y, sizeof(double) * 3 * m.nt);
    }
    Pairing *p = alloc(1, sizeof(Pairing));
    p->first = X; p->firstCount = 3 * m.nt;
    p->second = alloc((size_t)3 * m.nv, sizeof(double)); p->secondCount = 3 * m.nv;
    for (int t = 0; t < m.nt; t++)
        for (int k = 0; k < 3 && g[t].area > 0; k++)
            for (int c = 0; c < 3; c++) p->second[3 * m.t[3 * t + k] + c] += g[t].area * X[3 * t + c];
    p->scale = m.nt > 0 ? scale / m.nt : 0;
    p->offset = m.nt > 0 ? (double)flipped / m.nt : 0;
    free(Y); free(polite); free(tt); free(tti); free(start); free(ring); free(g);
    return p;
}

EXPORT void FreeCombedVectorFieldMapResult(Pairing *p) { if (p) { free(p->first); free(p->second); free(p); } }

/* The smoothest triangle field (differences across shared edges) held to the given vectors on the given
   triangles with strength * weight, by conjugate gradients per coordinate, laid into each triangle's plane. */
typedef struct { int nt; const int *tt; const double *hold; } Smooth;
static void smooth_apply(const void *ctx, const double *x, double *y)
{
    const Smooth *s = ctx;
    for (int t = 0; t < s->nt; t++) {
        y[t] = s->hold[t] * x[t];
        for (int k = 0; k < 3; k++) if (s->tt[3 * t + k] >= 0) y[t] += x[t] - x[s->tt[3 * t + k]];
    }
}

EXPORT Cursor *interpolateAlignmentField(const double *vertices, int vertexSize, const int *triangles, int triangleSize,
                                         const double *vectorField, const int *selected, const double *weights, int selectedCount,
                                         double strength)
{
    Mesh m = make_mesh(vertices, vertexSize, triangles, triangleSize);
    TriGeo *g = tri_geo(&m);
    int *tt, *tti;
    triangle_neighbours(&m, &tt, &tti);
    double *hold = alloc(m.nt, sizeof(double)), *b = alloc(m.nt, sizeof(double)), *x = alloc(m.nt, sizeof(double));
    for (int i = 0; i < selectedCount; i++)
        if (selected[i] >= 0 && selected[i] < m.nt) hold[selected[i]] += strength * weights[i];
    Cursor *r = alloc(1, sizeof(Cursor));
    r->head = alloc((size_t)3 * m.nt, sizeof(double));
    r->headCount = 3 * m.nt;
    Smooth s = { m.nt, tt, hold };
    for (int c = 0; c < 3; c++) {
        memset(b, 0, sizeof(double) * m.nt);
        memset(x, 0, sizeof(double) * m.nt);
        for (int i = 0; i < selectedCount; i++)
            if (selected[i] >= 0 && selected[i] < m.nt) b[selected[i]] += strength * weights[i] * vectorField[3 * i + c];
        conjugate_gradients(smooth_apply, &s, m.nt, b, x, 10 * m.nt + 100, 1e-10);
        for (int t = 0; t < m.nt; t++) r->head[3 * t + c] = x[t];
    }
    for (int t = 0; t < m.nt; t++) {
        double across = dot3(r->head + 3 * t, g[t].n);
        for (int c = 0; c < 3; c++) r->head[3 * t + c] -= across * g[t].n[c];
    }
    free(hold); free(b); free(x); free(tt); free(tti); free(g);
    return r;
}

EXPORT void FreeAlignmentFieldResult(Cursor *r) { if (r) { free(r->head); free(r); } }

/* ---- adjacency from the triangles ---- */

/* Head/Tail: each vertex's neighbours and their counts; Mid/Aux/Aux2: each vertex's triangles, its corner in
   each, and their counts; Extra/Extra2: per triangle edge, the triangle across it and that one's edge (-1: none). */
EXPORT Chain *getMeshAdjacency(const double *vertices, int vertexSize, const int *triangles, int triangleSize)
{
    Mesh m = make_mesh(vertices, vertexSize, triangles, triangleSize);
    Chain *c = alloc(1, sizeof(Chain));
    int *start, *vts;
    vertex_rings(&m, &start, &c->head);
    vertex_triangles(&m, &vts, &c->mid, &c->aux);
    triangle_neighbours(&m, &c->extra, &c->extra2);
    c->tail = alloc(m.nv, sizeof(int));
    c->aux2 = alloc(m.nv, sizeof(int));
    for (int v = 0; v < m.nv; v++) { c->tail[v] = start[v + 1] - start[v]; c->aux2[v] = vts[v + 1] - vts[v]; }
    c->count1 = start[m.nv]; c->count2 = vts[m.nv]; c->count3 = 3 * m.nt;
    free(start); free(vts);
    return c;
}

EXPORT void FreeMeshAdjacencyResult(Chain *c)
{
    if (c) { free(c->head); free(c->tail); free(c->mid); free(c->aux); free(c->aux2); free(c->extra); free(c->extra2); free(c); }
}
