/*
 * Keeps a bindable list of SQL role and permission rows for one server in step with the latest
 * fetch. Rows come through the service proxy when App reports a service connection, and from the
 * server model otherwise. RefreshLoginsAsync merges the fetched rows by the pair principal_name
 * and security_entity. RefreshLoginsIfNeededAsync calls it only until one attempt has finished.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using priteZaCommon;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;


namespace quateRo.ViewModel.Sql
{
    public class SqlLoginPermissionsVM : TreeViewItemVM
    {
        private SqlServerVMDt _sqlServerVMDt;
        private bool _isRefreshing;
        /// <summary>
        /// Set after the first finished attempt, even one whose fetch threw, because the inner
        /// catch swallows every exception; RefreshLoginsIfNeededAsync therefore does not retry on
        /// its own after a failure.
        /// </summary>
        private bool _hasRefreshed = false;

        public bool IsRefreshing
        {
            get => _isRefreshing;
            set
            {
                _isRefreshing = value;
                OnPropertyChanged("IsRefreshing");
            }
        }

        public priteZaCommon.AsyncObservableCollection<SqlRolePerm> RoleMembershipList { get; set; } = new AsyncObservableCollection<SqlRolePerm>();
        public SqlLoginPermissionsVM(SqlServerVMDt sqlServerVMDt) : base(null, true, @"Images\user.png", @"Images\Greyed\user_grey.png", App.IsLiteModeEnabled)
        {
            _sqlServerVMDt = sqlServerVMDt;
        }

        public async Task RefreshLoginsAsync()
        {
            // A call made while another refresh is still awaiting returns at once, without waiting
            // for that refresh to end.
            if (IsRefreshing)
            {
                return;
            }

            IsRefreshing = true;
            try
            {
                try
                {
                    List<SqlRolePerm> permsList = new List<SqlRolePerm>();
                    if (App.IsConnectedToPriteZaService)
                    {
                        permsList = await App.PriteZaServerProxy.Service.RequestSqlLoginPerms(_sqlServerVMDt.Name);

                    }
                    else
                    {
                        permsList = await _sqlServerVMDt.ServerModel.SqlLogins.GetLogins();
                    }

                    foreach (var login in permsList)
                    {
                        // Rows match on principal_name plus security_entity only. A row already
                        // present is kept as it is rather than replaced by the new instance, and a
                        // later fetched row with the same pair is skipped.
                        if (!RoleMembershipList.Any(r => r.principal_name == login.principal_name && r.security_entity == login.security_entity))
                        {
                            RoleMembershipList.Add(login);
                        }
                    }

                    // ToList materializes the rows first so that Remove does not change the
                    // collection while the query enumerates it. For example, the list holds
                    // (a,X),(b,Y) and the fetch returns (a,X),(c,Z): (c,Z) was added above, and
                    // (b,Y) is removed here.
                    var removeItems = RoleMembershipList.Where(r => !permsList.Any(l => l.principal_name == r.principal_name && l.security_entity == r.security_entity)).ToList();
                    foreach (var login in removeItems)
                    {
                        RoleMembershipList.Remove(login);
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("Error refreshing logins: " + ex.Message);
                }
            }
            finally
            {
                IsRefreshing = false;
            }
            _hasRefreshed = true;
        }

        public async Task RefreshLoginsIfNeededAsync()
        {
            if (!_hasRefreshed)
            {
                await RefreshLoginsAsync();
            }
        }
    }


}
