/*
 * Replacement for taucs.dll, the maker's native wrapper of a sparse Cholesky solver. It exports the
 * three functions the program calls, on top of CHOLMOD. The matrix handed in is the lower triangle
 * (diagonal included) of a symmetric positive definite n x n matrix in 0-based compressed columns;
 * it is copied, since the caller pins its arrays only during the call.
 */
#include <stdlib.h>
#include <string.h>
#include <suitesparse/cholmod.h>

typedef struct
{
    cholmod_common common;
    cholmod_factor *factor;
    int n;
} solver_t;

/* Factors the matrix; NULL when it cannot be factored (not positive definite, or bad input). */
void *CreaterCholeskySolver(int n, int nnz, int *rowIndex, int *colIndex, double *value)
{
    solver_t *s = (solver_t *)malloc(sizeof(solver_t));
    cholmod_sparse *a;
    if (s == NULL)
        return NULL;
    s->n = n;
    cholmod_start(&s->common);
    s->common.print = 0;
    a = cholmod_allocate_sparse(n, n, nnz, 1, 1, -1, CHOLMOD_REAL, &s->common);
    if (a == NULL)
    {
        cholmod_finish(&s->common);
        free(s);
        return NULL;
    }
    memcpy(a->p, colIndex, sizeof(int) * (n + 1));
    memcpy(a->i, rowIndex, sizeof(int) * nnz);
    memcpy(a->x, value, sizeof(double) * nnz);
    s->factor = cholmod_analyze(a, &s->common);
    if (s->factor != NULL)
        cholmod_factorize(a, s->factor, &s->common);
    cholmod_free_sparse(&a, &s->common);
    if (s->factor == NULL || s->common.status != CHOLMOD_OK || s->factor->minor < (size_t)n)
    {
        if (s->factor != NULL)
            cholmod_free_factor(&s->factor, &s->common);
        cholmod_finish(&s->common);
        free(s);
        return NULL;
    }
    return s;
}

/* Solves A x = b with the factor; returns 1, or 0 when the solve fails. */
int Solve(void *solver, double *x, double *b)
{
    solver_t *s = (solver_t *)solver;
    cholmod_dense *bd, *xd;
    if (s == NULL)
        return 0;
    bd = cholmod_allocate_dense(s->n, 1, s->n, CHOLMOD_REAL, &s->common);
    if (bd == NULL)
        return 0;
    memcpy(bd->x, b, sizeof(double) * s->n);
    xd = cholmod_solve(CHOLMOD_A, s->factor, bd, &s->common);
    cholmod_free_dense(&bd, &s->common);
    if (xd == NULL)
        return 0;
    memcpy(x, xd->x, sizeof(double) * s->n);
    cholmod_free_dense(&xd, &s->common);
    return 1;
}

int FreeSolver(void *solver)
{
    solver_t *s = (solver_t *)solver;
    if (s == NULL)
        return 0;
    cholmod_free_factor(&s->factor, &s->common);
    cholmod_finish(&s->common);
    free(s);
    return 1;
}
