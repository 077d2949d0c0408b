using NLog;
using System.Windows.Forms;

#if VEGAS14
namespace PE4Vegas14
#else
namespace PE4Vegas8
#endif
{
    /// <summary>
    /// Contract for components that record log messages.
    /// </summary>
    public interface ILogable
    {
        /// <summary>
        /// Records the message together with a timestamp.
        /// </summary>
        void LogStringWithTimestamp(string msg);

        void LogString(string msg);
    }
}
