/*
 * Shows a read-only guide for setting up a monitoring account, choosing one of four permission
 * scripts by database platform and placing it in the StatementText editor. The constructor does
 * all the work once, and the only later actions are copying the editor text to the clipboard or
 * closing the window.
 */
using Infragistics.Controls.Editors;
using priteZaCommon;
using quateRo.ViewModel.Sql;
using System.Windows;
using System.Windows.Controls;

namespace quateRo.View
{
    /// <summary>
    /// Interaction logic for LoginHelper.xaml
    /// </summary>
    public partial class LoginHelper
    {

        /// <summary>
        /// Picks a script by the instance type passed in; SQL Server, Azure SQL, MySQL/MariaDB and
        /// PostgreSQL each have a branch, and any other type gets no branch, so no script is
        /// loaded.
        /// </summary>
        public LoginHelper(InstanceType instanceType)
        {
            // Must run first, because StatementText and the buttons are created by the XAML load
            // that this call performs.
            InitializeComponent();
            if (instanceType == InstanceType.SqlServer)
            {
                // Creates a login, grants server-wide view, trace and event-session rights,
                // creates a user in every database, adds msdb agent-reader membership and turns on
                // the default trace.
                string sql = @"CREATE LOGIN monitoruser WITH PASSWORD = 'your password here'-- replace monitoruser with login name of your choice and also password

USE master
GRANT VIEW SERVER STATE TO [monitoruser] 
GRANT VIEW ANY DATABASE TO [monitoruser]
GRANT VIEW ANY DEFINITION TO [monitoruser]
GRANT ALTER TRACE TO [monitoruser]
GRANT ALTER ANY EVENT SESSION TO [monitoruser]

EXEC sp_MSForEachDB 'USE ? CREATE USER [monitoruser] FOR LOGIN [monitoruser];'
EXEC sp_MSForEachDB 'USE ? GRANT VIEW DATABASE STATE TO [monitoruser];'

IF (select SUBSTRING(CONVERT(VARCHAR(50), SERVERPROPERTY('productversion')), 1, 2)) > 15
BEGIN
	PRINT 'SQL Server 2022 or later'
	GRANT VIEW SERVER PERFORMANCE STATE TO [monitoruser]--EXECUTE once in master
	GRANT VIEW ANY ERROR LOG TO [monitoruser] -- gives exec XP_READERRORLOG
	GRANT VIEW SERVER SECURITY STATE TO [monitoruser]-- list logins and role memberships?
		
	EXEC sp_MSForEachDB 'USE ? GRANT VIEW DATABASE PERFORMANCE STATE TO [monitoruser];'
    
END

USE msdb;
ALTER ROLE SQLAgentReaderRole ADD MEMBER [monitoruser];
ALTER ROLE db_datareader ADD MEMBER [monitoruser];

USE master
GRANT EXECUTE ON master..XP_READERRORLOG TO [monitoruser]

EXEC sp_configure 'show advanced options', 1;

RECONFIGURE;

EXEC sp_configure 'default trace enabled', 1;

RECONFIGURE;



";

                // Each branch hands its script to the same shared helper, so all platforms are
                // shown the same way in StatementText.
                Helper.ShowQueryText(StatementText, sql, true);
            }
            else if (instanceType == InstanceType.AzureSql)
            {
                // Azure SQL has no server-wide database loop, so the script grants the
                // database-level rights once and its own comments say they are needed in each
                // database.
                string sql = @" /* The VIEW SERVER STATE permission is essential
 It can only be granted to a LOGIN not a USER
 It must be granted in the master database */

CREATE LOGIN [monitoruser] WITH PASSWORD = password;
CREATE USER [monitoruser] FROM LOGIN [monitoruser];  
ALTER SERVER ROLE ##MS_ServerPerformanceStateReader## ADD MEMBER [monitoruser]

/* VIEW DATABASE STATE is essential
Unless you are using the server admin account to execute this application as you need to add the permission in every database*/

GRANT VIEW DATABASE PERFORMANCE STATE TO[monitoruser];

 /* VIEW DEFINITION is essential
 Without it you cannot see the database schema objects or the database diagram
 Unless you are using the server admin account to execute this application as you need to add the permission in every database */ 
  
 GRANT VIEW DEFINITION TO [monitoruser];

/* The ALTER ANY DATABASE EVENT SESSION is NOT essential to monitoruser
 It allows the creation of the Extended Events sessions are relied upon for the Events Profiler screen and deadlock detection
 Without it deadlocks cannot be detected instantly or display default Extended Events sessions */

 GRANT ALTER ANY DATABASE EVENT SESSION to [monitoruser]

 /* The KILL DATABASE CONNECTION permission is NOT essential to monitoruser
 It allows you to kill sessions if you need to;
 It must be run in each database individually.*/

 GRANT KILL DATABASE CONNECTION TO [monitoruser];

";

                // Same display call as the other branches.
                Helper.ShowQueryText(StatementText, sql, true);
            }
            else if (instanceType == InstanceType.MySql || instanceType == InstanceType.MariaDb)
            {
                // Unlike the SQL Server script, this one does not create the account; it grants
                // global read and process rights plus execute on the mysql and sys schemas to an
                // existing user reachable from any host.
                string sql = @" -- assuming a user has been created - 'monitor_user'

GRANT SELECT, PROCESS, SHOW DATABASES, REPLICATION CLIENT, SHOW VIEW ON *.* TO `monitor_user`@`%`
GRANT EXECUTE ON `mysql`.* TO `monitor_user`@`%`
GRANT EXECUTE ON `sys`.* TO `monitor_user`@`%`

If using RDS:
GRANT EXECUTE ON PROCEDURE `mysql`.`rds_kill` TO `monitor_user`@`%`
 


";

                // Same display call as the other branches.
                Helper.ShowQueryText(StatementText, sql, true);
            }
            else if (instanceType == InstanceType.Postgres)
            {
                // Grants the built-in monitoring and read roles, creates the statistics,
                // buffer-cache and file foreign-data-wrapper extensions, and defines a file server
                // so the log can be queried; the configuration changes it needs are given only as
                // a comment.
                string sql = @" -- assuming a user has been created - 'monitor_user'

GRANT pg_monitor TO monitor_user;
GRANT ALL ON SCHEMA public TO monitor_user;
GRANT pg_read_all_data TO monitor_user;
GRANT pg_read_server_files TO monitor_user;
GRANT pg_signal_backend TO monitor_user;

/* Enable log reading:
Edit postgresql.conf file, and edit the following lines to match these values;

shared_preload_libraries = 'pg_stat_statements'
logging_collector = 'on'                                                                                   
log_destination = 'stderr,csvlog'  

run 'pg_ctl reload', or execute 'SELECT pg_reload_conf()' for changes to take effect.
*/

--Enable Extensions:
CREATE EXTENSION pg_stat_statements;
CREATE EXTENSION pg_buffercache;
CREATE EXTENSION file_fdw;


/* Use the FDW extension to create a file server for the log file.
This enables the PostgreSQL log file to be queried.
 */

CREATE SERVER log_file_server FOREIGN DATA WRAPPER file_fdw;
";

                // Same display call as the other branches.
                Helper.ShowQueryText(StatementText, sql, true);
            }
            
        }

        /// <summary>
        /// Closes the window; the dialog returns no result and keeps no state.
        /// </summary>
        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Copies whatever the editor holds when the button is clicked, not the original script
        /// string.
        /// </summary>
        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the clipboard so no older formats stay alongside the new text.
            Clipboard.Clear();
            // Reads the editor's current snapshot, so the copied text matches exactly what is
            // displayed.
            string txt = StatementText.Document.CurrentSnapshot.GetText();
            
            // Places the text as a data object.
            Clipboard.SetDataObject(txt);
        }
    }
}
