/*
 * Activation results parsed from the server's bare integer reply, 1, 0 or -1.
 */
namespace Calvirel.Hammer.UpdateProgram
{
    public enum ActivateResponse : int
    {
        Succeed = 1,
        Fail = 0,
        Error = -1,
    }
}
