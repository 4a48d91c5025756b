/*
 * Keeps a client-side Azure server model updated from service pushes by means of the inherited
 * background worker. OnRefreshServiceData ignores responses for other servers. Otherwise it stores
 * the response and starts the worker, whose DoWork handler passes it to RefreshServiceData. That
 * method marks the server connected and raises the refreshed event on the worker's thread.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.ComponentModel;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;

namespace quateRo.Model.Azure
{
    public class AzureServer : priteZaCommon.Model.Azure.AzureServer
    {
        public AzureServerStatusResponse ServerResponse;

        public AzureServer()
        {
            _serverRefreshBgw.DoWork += _serverRefreshBgw_DoWork;
        }

        public AzureServer(string name, string userName, string password, int refreshIntervalSecs)
            : base(name, userName, password, refreshIntervalSecs)
        {
            _serverRefreshBgw.DoWork += _serverRefreshBgw_DoWork;
        }

        private void _serverRefreshBgw_DoWork(object sender, DoWorkEventArgs e)
        {
            RefreshServiceData(ServerResponse);
        }

        public void OnRefreshServiceData(AzureServerStatusResponse response)
        {
            if (response.Name != Name) return;
            // While a refresh is running, a new response is dropped, not queued. ServerResponse is
            // not overwritten, so the running worker keeps its input.
            if (!_serverRefreshBgw.IsBusy)
            {
                ServerResponse = response;
                _serverRefreshBgw.RunWorkerAsync();
            }
            else
            {
                Debug.WriteLine("Server refresh received but _serverRefreshBgw busy!");
            }
        }

      
        public void RefreshServiceData(AzureServerStatusResponse response)
        {
            ServerResponse = response;
            IsConnected = true;
           
            OnDataRefreshed(new EventArgs());
        }

    }
}
