// Stand-in for WPF's Application class, which Mono lacks. The Visual Studio SDK's thread helper
// reads Application.Current while a package is sited; null makes it use the current thread's
// dispatcher.
namespace System.Windows
{
    public class Application : Threading.DispatcherObject
    {
        public static Application Current
        {
            get { return null; }
        }
    }
}
