// Stand-in for the Silverlight runtime's UserControl, which these machines lack: only its
// Dispatcher, which FlyCometSilverlight uses.
using System.Windows.Threading;

namespace System.Windows.Controls
{
    public class UserControl
    {
        private readonly Dispatcher dispatcher = new Dispatcher();

        public Dispatcher Dispatcher { get { return dispatcher; } }
    }
}
