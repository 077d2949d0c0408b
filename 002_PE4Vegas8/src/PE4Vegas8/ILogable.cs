using NLog;
using System.Windows.Forms;

namespace PE4Vegas8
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

        void LogStringB(string msg);
    }
}
