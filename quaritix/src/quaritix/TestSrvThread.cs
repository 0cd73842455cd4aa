using System.Threading;
using System.Diagnostics;
using System.Runtime.Remoting.Lifetime;
using System.ServiceProcess;
using System.Timers;

using ixvobex;

namespace quaritix
{
  /// <summary>
  /// Test worker that writes a numbered event-log entry once a second for 50 seconds and then stops
  /// the service.
  /// </summary>
  public class TestSrvThread
  {
    private EventLog e_log = new EventLog();
    public ServiceRColl pServiceEntry;
    public bool to_stop;
    public void start()
    {
      to_stop = false;
      // Foreground thread, so it keeps the process alive until it returns.
      Thread loopThread = new Thread(th_main);
      loopThread.Start();
    }
    public void th_main()
    {
      // Creating an event source needs administrative rights; later runs skip this when the source
      // exists.
      if (!EventLog.SourceExists("RCollector"))
      {
        EventLog.CreateEventSource("RCollector", "ServiceLog");
      }
      e_log.Source = "RCollector";
      for (int i = 0; i < 50; i++)
      {
        e_log.WriteEntry("сервис работает " + i.ToString());
        Thread.Sleep(1000);
        // The flag is read once per second, so a stop request can take up to about one second to
        // take effect.
        if (to_stop)
        {
          TrGlobal.is_worker_ended = true;
          return;
        }
      }
      // Reached only after all 50 iterations; pServiceEntry must be set by then. Marked ended
      // first, so the OnStop that Stop runs does not wait on this thread.
      TrGlobal.is_worker_ended = true;
      pServiceEntry.Stop();
    }

  }
}
