using System;

namespace priteZaCommon.Model.Sql
{
    public partial class SqlServer
    {
        /// <summary>
        /// Reads the running Agent jobs into ActiveJobs outside the collection pass. A failure is
        /// logged, and also raised through ExceptionEmitted when emitExceptions is set.
        /// </summary>
        public void GetActiveJobs(bool emitExceptions)
        {
            try
            {
                using (var conn = OpenConnection())
                {
                    ActiveJobs = Agent.ReadActiveJobs(conn, QueryTimeoutSeconds).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "GetActiveJobs for " + Name);
                if (emitExceptions)
                    OnExceptionEmitted(ex);
            }
        }
    }
}
