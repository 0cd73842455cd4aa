/*
 * Windows service shell whose work is driven through TrGlobal. OnStart loads the local config and
 * only then initializes the main objects and the work calendar. OnStop and OnShutdown signal
 * TrGlobal, then block until TrGlobal.is_worker_ended becomes true, so whatever ends the worker
 * must set that flag or the stop never returns.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;

using AgentCore;
using ixvobex;

namespace quaritix
{
  public class ServiceRColl : ServiceBase
  {
    private System.ComponentModel.IContainer components;

    public ServiceRColl()
    {
      this.InitializeComponent();
    }
    private bool abnormal_term = false;
    protected override void OnStart(string[] args)
    {
      CRAuthModel.init();
      string sInfo = "";
      TrGlobal.app_type = RCollProgType.RC_TYPE_SC_SERVICE;
      abnormal_term = false;
      // Stays true if the config loader returns false or anything throws; is_worker_ended is then
      // set before Stop, so the OnStop wait that Stop triggers ends at once.
      bool serv_fail = true;
      try
      {
        TrGlobal.p_serv_base = this;
        if (TrGlobal.load_local_config_srv(out sInfo))
        {
          TrGlobal.init_main_objects_srv();
          TrGlobal.load_work_calendar();
          serv_fail = false;
        }

      }
      catch (Exception ex)
      {
        AnLogger.Error(true, "Ошибка запуска службы: " + Result.GetFullMessage(ex));
      }
      if (serv_fail)
      {
        abnormal_term = true;
        TrGlobal.is_worker_ended = true;
        this.Stop();
      }

    }

    protected override void OnStop()
    {
      TrGlobal.prepare_closing(abnormal_term);
      this.RequestAdditionalTime(11000);
      var prev_time = DateTime.Now;
      // Every ten seconds of waiting it requests 11 more seconds from the service controller,
      // which keeps extending the stop timeout while the worker finishes.
      while (!TrGlobal.is_worker_ended)
      {
        System.Threading.Thread.Sleep(1000);
        var cur_time = DateTime.Now;
        if ((cur_time - prev_time).TotalMilliseconds > (10 * 1000))
        {
          prev_time = cur_time;
          this.RequestAdditionalTime(11000);
        }
      }
    }
    protected override void OnShutdown()
    {
      TrGlobal.prepare_shutdown();
      this.RequestAdditionalTime(5000);
      while (!TrGlobal.is_worker_ended)
      {
        new REventTraceDisk("before sleep");
        System.Threading.Thread.Sleep(1000);
      }
      new REventTraceDisk("prepare_shutdown exit");
      base.OnShutdown();
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      // 
      // ServiceRColl
      // 
      this.CanShutdown = true;
      this.ServiceName = "RCollector Service";
    }
  }
}
