/*
 * An application exception type that carries only a text message.
 */
namespace daldarel
{
    public class LuaException : System.ApplicationException
    {
        public LuaException(string msg) : base(msg)
        {
        }
    }
}
