using System.ServiceProcess;

namespace quaritix
{
  /// <summary>
  /// Process entry that hands the single service instance to the service control manager.
  /// </summary>
  static class Program
  {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    static void Main()
    {
      ServiceBase[] ServicesToRun;
      ServicesToRun = new ServiceBase[]
      {
                new ServiceRColl()
      };
      // Blocks until the service stops; it returns only when run under the service control
      // manager.
      ServiceBase.Run(ServicesToRun);
    }
  }
}
