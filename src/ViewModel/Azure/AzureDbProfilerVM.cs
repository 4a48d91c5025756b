using priteZaCommon;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Threading;
using System.Timers;
using quateRo.ViewModel.Sql;
using priteZaCommon.DTO.Sql;
using priteZaCommon.DTO;
using priteZaCommon.Model;
using System.Threading.Tasks;
using priteZaCommon.Model.Azure;

namespace quateRo.ViewModel.Azure
{
    /// <summary>
    /// Profiler view for one Azure database. The database model serves as the extended-events
    /// producer, so the trace list comes from it rather than from a server session.
    /// </summary>
    public class AzureDbProfilerVM : SqlServerProfilerVM
    {
        public DesktopAzureDbVM AzureDbVM { get; set; }

        public AzureDbProfilerVM(DesktopAzureDbVM azureDbVM)
        {
            this.AzureDbVM = azureDbVM;
            this.ExEventsProducer = azureDbVM.AzureDb;
            this.ExEvents = this.ExEventsProducer.ExEvents;
            // to make the app run better in lite mode, disables some icons:
            EnableIcon();
            if (App.IsLiteModeEnabled)
            {
                DisableIcon();
            }

            // Azure does not provide the NT username
            NtUserNameVisibility = false;

            // although the Profiler tab title is on the left, the window title, above the grid, in this case needs to not to show the server name, but the db:
            _controlTitle = ExEventsProducer.Name;

            // The session shown for an Azure database is marked disconnected with status "N/A",
            // which keeps the session bindings populated.
            this.CurrentlyDisplayedExSession = new ExEventsSession("fakeserver", "fakesession");
            this.CurrentlyDisplayedExSession.IsConnected = false;
            this.CurrentlyDisplayedExSession.Status = "N/A";

            if (azureDbVM.DbName == "AzureANPRData")
            {
                System.Diagnostics.Debug.WriteLine("az profiler vm created " + AzureDbVM.DbName);
            }
        }

        // Executed in SqlServerProfiler, when the user clicks on a plan handle:
        public async override Task<string> GetQueryPlan(string planHandle)
        {
            // Failures are logged and return an empty string, so the caller gets no plan rather
            // than an exception.
            string returnString = string.Empty;

            try
            {
                // Must be type string becuase the plan column in traces passed from azure/sql2019 is nvarchar(max)
                // And we don't know yet if it's an xmlplan or showplan text
                returnString = await this.AzureDbVM.AzureDbActivityVM.GetQueryPlan(planHandle);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return returnString;
        }
    }
}
