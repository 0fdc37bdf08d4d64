// Stand-in for the ADOX COM interop assembly (Microsoft ADO Extensions for DDL and Security),
// which comes with Microsoft's Access database engine. Neither Mono nor any served package has
// that engine, so this plain replacement holds only the members the library calls, and Create
// fails as the real catalog does on a machine where no Access provider is installed.
using System.Runtime.InteropServices;

namespace ADOX
{
    public class CatalogClass
    {
        /// <summary>
        /// The connection of the created database; none, since nothing is ever created here.
        /// </summary>
        public object ActiveConnection { get; private set; }

        /// <summary>
        /// Always fails: no provider of the connect string is installed on this machine.
        /// </summary>
        public object Create(string ConnectString)
        {
            throw new COMException("Provider cannot be found. It may not be properly installed.", unchecked((int)0x800A0E7A));
        }
    }
}
