/*
 * Declares an empty class that has only a parameterless constructor.
 */
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace MILAVIK
{
    public class SYSTEM
    {
        public SYSTEM()
        {
        }
    }
}
