/*
 * Six MATRIX_ direction values, one per ordered pair among V, W and M, numbered 0 to 5.
 */
namespace SyneRex;

public enum MatrixDir
{
    MATRIX_V2W = 0,
    MATRIX_V2M = 1,
    MATRIX_W2M = 2,
    MATRIX_W2V = 3,
    MATRIX_M2V = 4,
    MATRIX_M2W = 5,
}
