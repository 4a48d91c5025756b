using priteZaCommon.DTO.Sql;
using System.Linq;

namespace quateRo.View.Sql
{
    /// <summary>
    /// A proxy version of AlwaysOnDatabase that adds extra information
    /// from the SqlDb it came from so we don't have to hide the SqlDb behind
    /// an attached property as is the default way of doing things.
    /// </summary>
    public class AlwaysOnDatabaseDesktop  : AlwaysOnDatabase
    {
        /// <summary>
        /// Stays null until a caller assigns it, because the parameterless constructor leaves it
        /// unset.
        /// </summary>
        public priteZaCommon.Model.Sql.SqlDb SourceSqlDb { get; set; }

        public AlwaysOnDatabaseDesktop()
        {

        }       

    }
}
