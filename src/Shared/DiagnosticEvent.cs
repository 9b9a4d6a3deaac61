/*
 * Numbered categories that diagnostic log writes take, lifecycle among them.
 */
namespace HeimKit.Shared
{
    public enum DiagnosticEvent
    {
        Lifecycle = 0,
        Summary = 1,
        Object = 2,
        Action = 3,
        Result = 4,
        Detail = 5,
    }
}
