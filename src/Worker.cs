/*
 * Starts the service's work once at host start. It loads settings into ConfigHelper.Config, loads
 * lanes, then starts worker threads: lane status always, and server blacklist fetch plus
 * server-to-lane transfer only when IsValidIP is true. All threads are background threads and keep
 * no link to the cancellation token. If any setup step throws, the failure is logged and no
 * further threads start.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorsaNia.Helper;
using DorsaNia.Logic;

namespace DorsaNia
{
    public class Worker : BackgroundService
    {
        Thread th;
        Thread thUpdateLaneStatus;
        /// <summary>
        /// Contains no await, so it runs synchronously and returns as soon as the threads are
        /// started; the work then lives only on those threads.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // Must run first: the calls below read the database types, connection strings and
                // separator it fills in.
                SetVariableValue();
                Logic.Logic.GetMLanes();
                // Read from the token once at start; nothing here changes it later.
                Logic.Logic.IsThreadStart = !stoppingToken.IsCancellationRequested;
                thUpdateLaneStatus = new Thread(new ThreadStart(Logic.Logic.UpdateLaneStatus));
                thUpdateLaneStatus.IsBackground = true;
                thUpdateLaneStatus.Start();
                Common.WriteLog("Service Start Successfully", true, "");
                if (ConfigHelper.Config.IsValidIP)
                {
                    th = new Thread(new ThreadStart(Logic.Logic.GettingBlacklistTagFromServer));
                    th.IsBackground = true;
                    th.Start();


                    // Kept only in a local variable, unlike the other two threads, which are held
                    // in fields.
                    Thread th1 = new Thread(new ThreadStart(Logic.Logic.DataTransferServerToLane));
                    th1.IsBackground = true;
                    th1.Start();
                }
                else
                {
                    Common.WriteLog("Blacklist Update on lane process is not started.", true, "");
                }

            }
            catch (Exception ex)
            {
                Common.WriteLog("Service Start Failled.." + ex.Message, false, "");
            }

        }

        private void SetVariableValue()
        {
            try
            {

                Microsoft.Extensions.Configuration.IConfigurationSection serverDbSection = ConfigHelper.Config.Configuration.GetSection("ServerDb");
                // The Type value is an integer cast straight to DbConnectionType; text that is not
                // a number throws FormatException, which is logged and rethrown below.
                ConfigHelper.Config.ServerDbType = (ConfigHelper.DbConnectionType)Convert.ToInt32(serverDbSection.GetSection("Type").Value);
                ConfigHelper.Config.ServerConString = serverDbSection.GetSection("Connection").Value;

                Microsoft.Extensions.Configuration.IConfigurationSection localDBSection = ConfigHelper.Config.Configuration.GetSection("LocalDB");
                ConfigHelper.Config.LocalDbType = (ConfigHelper.DbConnectionType)Convert.ToInt32(localDBSection.GetSection("Type").Value);
                ConfigHelper.Config.LocalConString = localDBSection.GetSection("Connection").Value;

                ConfigHelper.Config.Drive = ConfigHelper.Config.Configuration.GetSection("Drive").Value;

                // Picked from the running OS rather than from settings. Every log path and
                // CreateDirectory split depends on it.
                ConfigHelper.Config.Seperator = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux) ? "/" : "\\"; 

                // Connection is a format template whose {0} and {1} take the user and password. It
                // is filled once here, after it has been read.
                ConfigHelper.Config.ServerConString = string.Format(ConfigHelper.Config.ServerConString,"server_db_user","<SERVER_DB_PASSWORD>");
               
                ConfigHelper.Config.DataSynchType = ConfigHelper.Config.Configuration.GetSection("DataSynchType").Value;
                 ConfigHelper.Config.SynchRecordCount = Convert.ToInt32(ConfigHelper.Config.Configuration.GetSection("SynchRecordCount").Value);

                ConfigHelper.Config.FileBasedDataTransfer = Convert.ToInt32(ConfigHelper.Config.Configuration.GetSection("FileBasedDataTransfer").Value);           
                ConfigHelper.Config.SynchLaneRecordCount = Convert.ToInt32(ConfigHelper.Config.Configuration.GetSection("SynchLaneRecordCount").Value);

              
                // A missing key gives 0, as for the keys above.
                ConfigHelper.Config.UniqueTagInit = Convert.ToInt32(ConfigHelper.Config.Configuration.GetSection("UniqueTagInit").Value?.Trim());
                ConfigHelper.Config.SynchPlateNumber = Convert.ToInt32(ConfigHelper.Config.Configuration.GetSection("SynchPlateNumber").Value?.Trim());


                // Runs last, after every setting above has been assigned, because these calls work
                // from Config.
                MySqlHelperDAL.CheckDbConnection();
                ConfigHelper.Config.GetLaneConfiguration();
                ConfigHelper.Config.GetPlazaIP();
            }
            catch (Exception ex)
            {
                // Passed on, so ExecuteAsync starts no thread on half-set values.
                Common.WriteLog("(SetVariableValue) = " + ex.ToString(), false, "");
                throw;
            }

        }
    }
}
