// Stand-in for the Silverlight runtime's Dispatcher, which these machines lack. There is no UI
// thread here, so BeginInvoke runs the action at once on the caller's thread.
namespace System.Windows.Threading
{
    public class Dispatcher
    {
        public void BeginInvoke(Action action)
        {
            action();
        }
    }
}
