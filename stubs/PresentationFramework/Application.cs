// Stand-in for WPF's PresentationFramework assembly, which Mono does not have. It holds only the
// members of System.Windows.Application that the updater calls; on Windows the real one is used.
namespace System.Windows
{
    public class Application
    {
        private static readonly Application CurrentApplication = new Application();

        public static Application Current
        {
            get { return CurrentApplication; }
        }

        public void Shutdown(int exitCode)
        {
            Environment.Exit(exitCode);
        }
    }
}
