/*
 * Exception type that carries only a message.
 */
namespace CalveRio.Helpers
{
    public class NoClearanceException : Exception
    {
        public NoClearanceException(string msg) : base(msg)
        { }
    }
}
