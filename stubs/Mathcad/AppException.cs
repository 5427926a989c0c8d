// Stands in for the host program's runtime (namespace Mpl.Run): the error that a refused argument raises.
namespace Mpl.Run
{
    public class AppException : System.Exception
    {
        public AppException(string message, uint position)
            : base(message)
        {
            Position = position;
        }

        // The refused argument's position, counted from 1; uint.MaxValue when no single argument is at fault.
        public uint Position { get; }

        public static void Raise(string msg, uint param)
        {
            throw new AppException(msg, param);
        }
    }
}
