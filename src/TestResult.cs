/*
 * Five outcomes a marked test method returns, each logged with its own label.
 */
namespace Valnetra.Test
{
    public enum TestResult
    {
        PASS,
        FAIL,
        WARN,
        BLOCK,
        SKIP
    }
}
