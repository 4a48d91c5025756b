/*
 * Abstract bases give servers and database objects a name and a connection string; RefreshData
 * does nothing here, so subclasses override it to load their data.
 */
namespace quateRo.Model
{
    #region Models

    public abstract class Server
    {
        public string Name { get; set; }
        public string ConnectionString { get; set; }

        public virtual void RefreshData()
        {

        }

    }

    public abstract class DbObject
    {
        public string ConnectionString { get; set; }
        public string Name { get; set; }
        public string Server { get; set; }
        public virtual void RefreshData()
        {

        }
    }

    #endregion
}
