using System.Collections.Generic;

namespace Matrox
{
    /// <summary>
    /// Sends the commands to the device and collects its response; 0 means the commands were sent
    /// </summary>
    /// <param name="commands">List of commands</param>
    /// <param name="response">List of response strings</param>
    public delegate int RunCommands(IEnumerable<string> commands, out List<string> response);
}
