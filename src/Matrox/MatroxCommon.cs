using System.Resources;

namespace Matrox
{
    /// <summary>
    /// Access to the messages that ship with the library
    /// </summary>
    public static class MatroxCommon
    {
        private static readonly ResourceManager resources = new ResourceManager("Matrox.MatroxCommon", typeof(MatroxCommon).Assembly);

        /// <summary>
        /// Returns the message of that name, or null when there is none
        /// </summary>
        public static string GetResourceString(string name)
        {
            return resources.GetString(name);
        }
    }
}
