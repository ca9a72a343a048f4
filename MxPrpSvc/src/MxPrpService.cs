using System.ServiceProcess;
using System.Threading;

namespace MxPrpSvc
{
    /// <summary>
    /// The Windows service: runs Worker.DoWork on its own thread from start to stop.
    /// </summary>
    public class MxPrpService : ServiceBase
    {
        private Worker worker = new Worker();
        private Thread workerThread;

        public MxPrpService()
        {
            ServiceName = "MxPrpSvc";
        }

        static void Main()
        {
            ServiceBase.Run(new MxPrpService());
        }

        protected override void OnStart(string[] args)
        {
            workerThread = new Thread(worker.DoWork);
            workerThread.Start();
        }

        /// <summary>
        /// Waits for the pass under way to end and the file mappings to close.
        /// </summary>
        protected override void OnStop()
        {
            worker.RequestStop();
            workerThread.Join();
        }
    }
}
