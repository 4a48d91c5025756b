/*
 * Turns the process tables of one SqlDb model into four lists of Connection objects (all, active,
 * blocking, blocked) and four tab headers with their counts, for a sessions view. The constructor
 * subscribes RefreshData to the model's DataRefreshed event and Dispose removes it, so the lists
 * are rebuilt on each refresh of the model. Each table is first copied into a row array.
 * PopulateConnectionList then clears the target list and maps each row into a Connection, skipping
 * sessions whose program name contains MINIDBA unless IncludeMiniDbaSessions is set. Failures are
 * logged and queued to the app instead of thrown.
 */
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using Connection = priteZaCommon.DTO.Sql.Connection;

namespace quateRo.ViewModel.Sql
{
    public class SqlDbConnectionsVM : TreeViewItemVM
    {
        /// <summary>
        /// Starts true, so those sessions show by default. Its setter only raises the change event;
        /// a new value takes effect in the lists on the next RefreshData.
        /// </summary>
        bool _includeMiniDbaSessions = true;
        SqlDb _sqlDb;

        string _sampleTime;
        string _controlTitle;
        string _allProcessTabHeader;
        string _activeProcessTabHeader;
        string _blockedProcessTabHeader;
        string _blockingProcessTabHeader;

        List<Connection> _listAllConnections;
        List<Connection> _listActiveConnections;
        List<Connection> _listBlockingConnections;
        List<Connection> _listBlockedConnections;

        public SqlDb SqlDb
        {
            get
            {
                return _sqlDb;
            }
        }

        public SqlDbVM SqlDbVM { get; set; }


        public bool IncludeMiniDbaSessions
        {
            get
            { return _includeMiniDbaSessions; }
            set
            {
                _includeMiniDbaSessions = value;
                OnPropertyChanged("IncludeMiniDbaSessions");
            }
        }

        public string ControlTitle { get { return _controlTitle; } }

        /// <summary>
        /// Creates the four lists before subscribing, so a DataRefreshed raised right after
        /// construction finds lists to clear. The title is built once, from the name the model has
        /// at that time.
        /// </summary>
        public SqlDbConnectionsVM(SqlDbVM sqlDbVM) : base(null, true, "Images\\connect.png", "Images\\Greyed\\connect_grey.png", App.IsLiteModeEnabled)
        {
            this.SqlDbVM = sqlDbVM;

            _sqlDb = this.SqlDbVM.SqlDb;
            _controlTitle = _sqlDb.Name + " > Sessions";

            ListAllConnections = new List<Connection>();
            ListActiveConnections = new List<Connection>();
            ListBlockingConnections = new List<Connection>();
            ListBlockedConnections = new List<Connection>();

            // The model's event holds a reference to this VM until Dispose removes the handler,
            // and it calls RefreshData on each refresh.
            _sqlDb.DataRefreshed += SqlDbDataRefreshed;
        }

        public override void Dispose()
        {
            _sqlDb.DataRefreshed -= SqlDbDataRefreshed;
        }

        public string Name
        {
            get { return SqlDb.Name; }
        }

        private void SqlDbDataRefreshed(object sender, EventArgs e)
        {
            RefreshData();
        }

        public void RefreshData()
        {
            // Stamped before the copy, even if the refresh then fails: day, short month name and
            // 24-hour time, with no year.
            SampleTime = DateTime.Now.ToString("dd MMM HH:mm:ss");            
            // Re-read from SqlDbVM on each refresh, so rows come from whatever model SqlDbVM holds
            // now, not only the one subscribed to.
            _sqlDb = this.SqlDbVM.SqlDb;

            try
            {
                // Each array is sized from the count property, not from the table. More rows than
                // the count makes CopyTo throw, and fewer rows leave null slots that fail when
                // read. Either way the catch takes it, and lists filled earlier in this block keep
                // their new contents.
                var arr_processes = new DataRow[_sqlDb.AllProcessesCount];
                _sqlDb.AllProcesses.Rows.CopyTo(arr_processes, 0);
                PopulateConnectionList(arr_processes, ListAllConnections);

                var arr_active = new DataRow[_sqlDb.ActiveProcessesCount];
                _sqlDb.ActiveProcesses.Rows.CopyTo(arr_active, 0);
                PopulateConnectionList(arr_active, ListActiveConnections);

                var arr_blockings = new DataRow[_sqlDb.BlockingProcessesCount];
                _sqlDb.BlockingProcesses.Rows.CopyTo(arr_blockings, 0);
                PopulateConnectionList(arr_blockings, ListBlockingConnections);

                var arr_blockeds = new DataRow[_sqlDb.BlockedProcessesCount];
                _sqlDb.BlockedProcesses.Rows.CopyTo(arr_blockeds, 0);
                PopulateConnectionList(arr_blockeds, ListBlockedConnections);

                // The All header counts the filtered list, while the other three show the model's
                // raw counts. With 10 processes, 2 of them from MINIDBA and the option off, it
                // reads All (8), but an active MINIDBA session still counts in Active.
                AllProcessTabHeader = string.Format("All ({0})", ListAllConnections.Count);
                ActiveProcessTabHeader = string.Format("Active ({0})", SqlDb.ActiveProcessesCount);
                BlockedProcessTabHeader = string.Format("Blocked ({0})", SqlDb.BlockedProcessesCount);
                BlockingProcessTabHeader = string.Format("Blocking ({0})", SqlDb.BlockingProcessesCount);
            }
            catch (Exception ex) 
            {
                // On failure the headers keep their previous text, and the exception is both
                // logged and queued to the app with a tag naming its source.
                _logger.Error(ex);
                App.EnqueueException(ex,"sqldbconnections.RefreshData");
            }
        }

        /// <summary>
        /// Refills the given list in place, so the list objects behind the List properties stay the
        /// same. Text columns use ToString, which turns a DBNull into an empty string. Numeric
        /// columns use Convert, which throws on DBNull and ends the whole refresh in the caller's
        /// catch.
        /// </summary>
        private void PopulateConnectionList(DataRow[] copyOfVolatileConnectionsRows, List<Connection> list)
        {
            list.Clear();
            foreach (DataRow dr in copyOfVolatileConnectionsRows)
            {
                // The match is case-insensitive and can fall anywhere in the program name, since
                // both sides are upper case. Excluded rows are skipped before any other column is
                // read.
                if (dr["program_name"].ToString().ToUpper().Contains("MINIDBA") && !IncludeMiniDbaSessions)
                {
                    continue;
                }

                Connection newItem = new Connection();
                newItem.cmd = dr["cmd"].ToString();
                newItem.cpu_ms = Convert.ToInt64(dr["cpu_ms"]);
                newItem.database = dr["dbname"].ToString();
                newItem.hostname = dr["hostname"].ToString();
                newItem.last_batch = dr["last_batch"].ToString();
                newItem.lastwaittype = dr["lastwaittype"].ToString();
                newItem.loginame = dr["loginame"].ToString();
                newItem.memusage = Convert.ToInt64(dr["memusage"]);
                newItem.open_tran = Convert.ToInt32(dr["open_tran"]);
                newItem.physical_io = Convert.ToInt64(dr["physical_io"]);
                newItem.program_name = dr["program_name"].ToString();
                // The session id is kept as text, while the blocking session id is parsed to an
                // int.
                newItem.spid = dr["spid"].ToString();
                newItem.status = dr["status"].ToString();
                newItem.stmt_end = Convert.ToInt64(dr["stmt_end"]);
                newItem.stmt_start = Convert.ToInt64(dr["stmt_start"]);
                newItem.text = dr["text"].ToString();
                newItem.waitresource = dr["waitresource"].ToString();
                newItem.blocked = Convert.ToInt32(dr["blocked"]);

                list.Add(newItem);
            }
        }

        public string SampleTime
        {
            get
            {
                return _sampleTime;
            }
            set
            {
                _sampleTime = value;
                OnPropertyChanged("SampleTime");
            }
        }

        public string AllProcessTabHeader
        {
            get
            {
                return _allProcessTabHeader;
            }
            set
            {
                // The four header setters raise the change event only when the text differs.
                if (_allProcessTabHeader == value) return;

                _allProcessTabHeader = value;
                OnPropertyChanged("AllProcessTabHeader");
            }
        }
        public string ActiveProcessTabHeader
        {
            get
            {
                return _activeProcessTabHeader;
            }
            set
            {
                if (_activeProcessTabHeader == value) return;

                _activeProcessTabHeader = value;
                OnPropertyChanged("ActiveProcessTabHeader");
            }
        }
        public string BlockedProcessTabHeader
        {
            get
            {
                return _blockedProcessTabHeader;
            }
            set
            {
                if (_blockedProcessTabHeader == value) return;

                _blockedProcessTabHeader = value;
                OnPropertyChanged("BlockedProcessTabHeader");
            }
        }
        public string BlockingProcessTabHeader
        {
            get
            {
                return _blockingProcessTabHeader;
            }
            set
            {
                if (_blockingProcessTabHeader == value) return;

                _blockingProcessTabHeader = value;
                OnPropertyChanged("BlockingProcessTabHeader");
            }
        }


        /// <summary>
        /// The list setters raise no change event. The constructor is their only assignment here;
        /// RefreshData changes only the contents.
        /// </summary>
        public List<Connection> ListAllConnections
        {
            get
            {
                return _listAllConnections;
            }
            set
            {
                if (_listAllConnections == value) return;

                _listAllConnections = value;
            }
        }
        public List<Connection> ListActiveConnections
        {
            get
            {
                return _listActiveConnections;
            }
            set
            {
                if (_listActiveConnections == value) return;

                _listActiveConnections = value;
            }
        }
        public List<Connection> ListBlockingConnections
        {
            get
            {
                return _listBlockingConnections;
            }
            set
            {
                if (_listBlockingConnections == value) return;

                _listBlockingConnections = value;
            }
        }
        public List<Connection> ListBlockedConnections
        {
            get
            {
                return _listBlockedConnections;
            }
            set
            {
                if (_listBlockedConnections == value) return;

                _listBlockedConnections = value;
            }
        }
    }
}
