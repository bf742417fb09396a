using System.ServiceProcess;
using metrolink_data_collector;
namespace metrolink_data_collector
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>

        static void Main()
        {
			Service1 metoer_link_data_collecter = new Service1()  ;
			metoer_link_data_collecter.ondegug();
			// Blocks the main thread forever. ondegug returns once the loop runs on its own
			// thread, so the process is kept alive here.
			System.Threading.Thread.Sleep(-1); 
        }
    }
}
