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
			// Blocks the main thread forever. ondegug only returns if the loop stops, so the
			// process is then kept alive.
			System.Threading.Thread.Sleep(-1); 
        }
    }
}
