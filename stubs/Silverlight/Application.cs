// Stand-in for the Silverlight runtime's application object, which these machines lack: only the
// page address that FlyCometSilverlight reads. The program that plays the host sets it.

namespace System.Windows
{
    public class Application
    {
        private static readonly Application current = new Application();
        private readonly SilverlightHost host = new SilverlightHost();

        public static Application Current { get { return current; } }

        public SilverlightHost Host { get { return host; } }
    }

    public class SilverlightHost
    {
        /// <summary>
        /// The address of the page that holds the application, for example
        /// http://localhost:49999/FlyCometExample.html.
        /// </summary>
        public Uri Source { get; set; }
    }
}
