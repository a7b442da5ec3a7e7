/*
 * Two test modes; DotMode is the zero value, so a default TestMode is DotMode.
 */
namespace TorviLor.ViewModel
{
    public enum TestMode
    {
        DotMode,
        PathMode
    }
}
