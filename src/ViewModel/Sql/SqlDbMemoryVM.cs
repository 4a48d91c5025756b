/*
 * Shows how much of one SQL database is held in the server's buffer pool. RefreshData fills
 * BuffersList from the connected service. When there is no service connection, it builds a query
 * in PopulateSqlQueries, loads the result into BuffersTable and turns each row into a Buffer. It
 * then sums pages and megabytes over the list and publishes the totals and the share of the
 * database's storage size through properties that raise change notifications. The wait cursor is
 * shown while this runs. Dispose releases the table and sets the list to null.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using priteZaCommon;
using System.Windows;
using System.Windows.Input;
using System.Data;
using priteZaCommon.DTO.Sql;
using Buffer = priteZaCommon.DTO.Sql.Buffer;

namespace quateRo.ViewModel.Sql;

public class SqlDbMemoryVM : TreeViewItemVM
{
    private Cursor m_UICursor;
    protected SqlDb SqlDb;
    private string _controlTitle;
    private string _queryBuffers;
    private string _bufferPages;
    private string _bufferSizeMb;
    private string _pcOfDbInMemory;

    public DataTable BuffersTable;
    public List<Buffer> BuffersList;
    public bool HasRefreshed;
    private readonly Dispatcher _dispatcher;

    public string ControlTitle => _controlTitle;

    public SqlDbMemoryVM(SqlDb sqlDb)
        : base(null, true, "Images\\mem_chip.png", "Images\\Greyed\\mem_chip_grey.png", App.IsLiteModeEnabled)
    {
        SqlDb = sqlDb;
        _controlTitle = sqlDb.Name + " > Memory";
        _dispatcher = Dispatcher.CurrentDispatcher;
        m_UICursor = Cursors.Arrow;
        BuffersTable = new DataTable("");
        BuffersList = [];
    }

    public override void Dispose()
    {
        BuffersTable.Dispose();

        BuffersList.Clear();
        // With the list null, a later RefreshData call would throw at BuffersList.Clear, so no
        // refresh may follow Dispose.
        BuffersList = null;
    }

    #region public methods

    public string Name => SqlDb.Name;

    public void RefreshData()
    {
        // Passed to App.AddOperationTime under "DbBuffers" at the end, which records how long the
        // refresh took.
        var temporaryOperationStart = DateTime.Now;

        UICursor = Cursors.Wait;

        BuffersList.Clear();
        long totalBufferPages = 0;
        float totalBufferSizeMb = 0;

        if (App.IsConnectedToPriteZaService)
        {
            // The service result replaces the list object outright instead of filling the list
            // cleared above.
            BuffersList = App.PriteZaServerProxy.Service.RequestDbBuffers(SqlDb.ParentSqlServer.Name, SqlDb.Name);
            foreach (var buffer in BuffersList)
            {
                totalBufferPages += buffer.BufferPages;
                totalBufferSizeMb += buffer.BufferSizeMb;
            }
        }
        else
        {
            // The query is rebuilt on every refresh, so it always targets the current SqlDb.Name.
            PopulateSqlQueries();

            // Cleared before Load so rows from an earlier refresh are not merged with the new
            // result.
            BuffersTable.Clear();
            BuffersTable.Load(SqlDataAccess.GetDataReader(_queryBuffers, SqlDb.ConnectionString));
            foreach (DataRow row in BuffersTable.Rows)
            {
                var buffer = new Buffer();
                // Columns are read by position in the query's select order: object name, index
                // name ('Heap' when there is none) into IndexId, page count and size in MB. Parse
                // uses the current culture and throws on a non-numeric value.
                buffer.ObjectName = row[0].ToString();
                buffer.IndexId = row[1].ToString();
                buffer.BufferPages = Int64.Parse(row[2].ToString());
                buffer.BufferSizeMb = float.Parse(row[3].ToString());
                BuffersList.Add(buffer);

                totalBufferPages += buffer.BufferPages;
                totalBufferSizeMb += buffer.BufferSizeMb;
            }
        }

        BufferPages = totalBufferPages.ToString();
        BufferSizeMb = totalBufferSizeMb.ToString("N3");
        // Example: 25.5 MB cached against a StorageSize of 200 gives 12.75, shown as "13". A
        // StorageSize of zero yields infinity or NaN rather than an exception.
        var pcOfDbInMemory = (totalBufferSizeMb / SqlDb.StorageSize) * 100;
        PcOfDbInMemory = pcOfDbInMemory.ToString("N0");
        HasRefreshed = true;

        App.AddOperationTime("DbBuffers", temporaryOperationStart);
        UICursor = Cursors.Arrow;

    }

    #endregion

    public Cursor UICursor
    {
        get => m_UICursor;
        set
        {
            if (value != m_UICursor)
            {
                m_UICursor = value;
                OnPropertyChanged("UICursor");
            }
        }
    }
    private void PopulateSqlQueries()
    {
        // Reads without taking locks and switches to the database, escaping "]" as "]]" inside the
        // brackets. It counts cached pages per object and index for the current database, skipping
        // object ids of 100 and below. Each page is 8 KB, so dividing by 128 gives MB: 640 pages
        // become 5.000. Rows are ordered by page count, largest first.
        _queryBuffers = string.Format(@" -- {0} Software
                    
                    SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

                    use [{1}] 
                    select a.object, isnull(i.name, 'Heap') as [name], a.buffer_pages, a.buffer_size_mb
                    from 
                    (SELECT 		
                         OBJECT_NAME(p.[object_id]) AS [object]
                        , p.index_id
                        , p.object_id
                        , COUNT(*) AS buffer_pages 
                        , convert(decimal(10,3),COUNT(*)/128.0) AS [buffer_size_mb]	
                        --, *					
                    FROM sys.allocation_units AS au
                        INNER JOIN sys.dm_os_buffer_descriptors AS bd
                            ON au.allocation_unit_id = bd.allocation_unit_id
                        INNER JOIN sys.partitions AS p
                            ON au.container_id = p.hobt_id
                    WHERE 
                        bd.database_id = DB_ID()
                        AND p.[object_id] > 100
                    GROUP BY p.[object_id], p.index_id
                    ) a
                    inner join sys.indexes i
	                    on a.object_id = i.object_id
	                    and a.index_id = i.index_id	
                    ORDER BY buffer_pages DESC ", App.AppTitleShort, SqlDb.Name?.Replace("]", "]]")
                );
    }
    /// <summary>
    /// Like the other setters here, this raises PropertyChanged only when the value actually
    /// differs.
    /// </summary>
    public string BufferPages
    {
        get => _bufferPages;
        set
        {
            if (_bufferPages == value)
            {
                return;
            }

            _bufferPages = value;
            OnPropertyChanged("BufferPages");
        }
    }

    public string BufferSizeMb
    {
        get => _bufferSizeMb;
        set
        {
            if (_bufferSizeMb == value)
            {
                return;
            }

            _bufferSizeMb = value;
            OnPropertyChanged("BufferSizeMb");
        }
    }

    public string PcOfDbInMemory
    {
        get => _pcOfDbInMemory;
        set
        {
            if (_pcOfDbInMemory == value)
            {
                return;
            }

            _pcOfDbInMemory = value;
            OnPropertyChanged("PcOfDbInMemory");
        }
    }
}
