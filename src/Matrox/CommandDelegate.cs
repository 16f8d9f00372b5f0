using System.Collections.Generic;

namespace Matrox
{
    /// <summary>
    /// Allows for the sending of single or multiple commands to a device and the retrieval of its response
    /// </summary>
    public abstract class CommandDelegate
    {
        /// <summary>
        /// Sends the commands to the device and collects its response
        /// </summary>
        /// <param name="commands">List of commands</param>
        /// <param name="response">List of response strings</param>
        public abstract int RunCommands(IEnumerable<string> commands, out List<string> response);
    }
}
