/*
 * Records one click on a database: when it happened and the server and database names, either of
 * which may be null.
 */
using System;

#nullable enable
namespace quateRo
{
    public class UserClickedDatabase
    {
        public DateTime ClickedTime;
        public string? Server;
        public string? Database;

        /// <summary>
        /// Leaves ClickedTime at DateTime.MinValue and both names null until the fields are
        /// assigned.
        /// </summary>
        public UserClickedDatabase()
        {
        }

        public UserClickedDatabase(DateTime dt, string? server, string? db)
        {
            ClickedTime = dt;
            Server = server;
            Database = db;
        }
    }
}
