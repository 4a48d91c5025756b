/*
 * Loads the table inventory of one database in a single round trip and links the pieces in memory.
 * RefreshData reads five result sets: table sizes, table identities, columns, foreign key column
 * pairs and partitions. It attaches columns and keys to each TableSchema and then calls
 * CalculateRelatedTables, while SetDataFromService instead takes lists the service already read.
 * CalculateRelatedTables links each size row to its schema and each schema to the tables its keys
 * join. PopulatePartitionsListForTable picks one table's partitions from the full set kept in
 * memory.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Model.Sql
{
    /// <summary>A table's columns and foreign keys; RelatedTables holds it and the tables its keys join.</summary>
    [DataContract]
    public class TableSchema
    {
        /// <summary>
        /// The sys.tables object_id, the key RefreshData uses to attach columns.
        /// </summary>
        [DataMember] public int Id { get; set; }
        [DataMember] public string Schema { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public List<TableColumn> Columns { get; set; } = new List<TableColumn>();
        [DataMember] public List<SqlForeignKey> ForeignKeys { get; set; } = new List<SqlForeignKey>();
        /// <summary>
        /// Not a data member, so it is filled locally by CalculateRelatedTables and not serialized.
        /// </summary>
        public List<TableSchema> RelatedTables { get; set; } = new List<TableSchema>();
        public string DiagramFileName { get; set; }
    }

    /// <summary>
    /// Full_Data_Type is built in SQL: for nvarchar and nchar, max_length counts bytes and is
    /// halved, so 100 gives nvarchar(50), and -1 gives max. IsPk is true when the column belongs to
    /// the table's primary key index.
    /// </summary>
    [DataContract]
    public class TableColumn
    {
        [DataMember] public int ObjectId { get; set; }
        [DataMember] public string Table_Name { get; set; }
        [DataMember] public string Column_Name { get; set; }
        /// <summary>The type as declared, with its length or precision: nvarchar(50), decimal(18,2).</summary>
        [DataMember] public string Full_Data_Type { get; set; }
        [DataMember] public bool IsPk { get; set; }
    }

    /// <summary>One column pair of a foreign key (sys.foreign_key_columns).</summary>
    [DataContract]
    public class SqlForeignKey
    {
        /// <summary>
        /// One row per column pair, so a two-column key gives two rows with the same
        /// Constraint_Name.
        /// </summary>
        [DataMember] public string Constraint_Name { get; set; }
        [DataMember] public string FK_Schema { get; set; }
        [DataMember] public string FK_Table { get; set; }
        [DataMember] public string FK_Column { get; set; }
        [DataMember] public string PK_Schema { get; set; }
        [DataMember] public string PK_Table { get; set; }
        [DataMember] public string PK_Column { get; set; }
    }
}

namespace priteZaCommon.DTO
{
    /// <summary>The tables of one database with their sizes, schemas and partitions.</summary>
    public class Tables
    {
        private readonly string _dbName;
        private readonly string _connectionString;
        /// <summary>
        /// Every partition of every table in the database; PopulatePartitionsListForTable filters
        /// from it.
        /// </summary>
        private List<Partition> _allPartitions = new List<Partition>();

        public Tables(string dbName, string connectionString, int productYear)
        {
            _dbName = dbName;
            _connectionString = connectionString;
        }

        public List<Table> TableList { get; private set; } = new List<Table>();
        public List<TableSchema> TableSchemas { get; private set; } = new List<TableSchema>();

        /// <summary>The partitions of the table last given to PopulatePartitionsListForTable.</summary>
        public List<Partition> TablesPartitionList { get; private set; } = new List<Partition>();

        /// <summary>
        /// The five statements must stay in the order RefreshData reads them. Sizes count 8 KB
        /// pages divided by 1024, so 1280 pages give 10.0 MB. Index_id 0 or 1 is the heap or
        /// clustered index and is counted once for rows and data; higher ids count as index space.
        /// Unused is reserved minus used pages.
        /// </summary>
        private const string Sql = @"
select t.object_id ObjectId, s.name [Schema], t.name Name, sum(case when p.index_id < 2 then p.row_count else 0 end) [Rows],
 sum(p.reserved_page_count) * 8 / 1024.0 ReservedMb,
 sum(case when p.index_id < 2 then p.in_row_data_page_count + p.lob_used_page_count + p.row_overflow_used_page_count else 0 end) * 8 / 1024.0 DataMb,
 sum(case when p.index_id > 1 then p.used_page_count else 0 end) * 8 / 1024.0 IndexMb,
 sum(p.reserved_page_count - p.used_page_count) * 8 / 1024.0 UnusedMb
from sys.tables t join sys.schemas s on s.schema_id = t.schema_id join sys.dm_db_partition_stats p on p.object_id = t.object_id
group by t.object_id, s.name, t.name order by s.name, t.name;
select t.object_id Id, s.name [Schema], t.name Name from sys.tables t join sys.schemas s on s.schema_id = t.schema_id;
select c.object_id ObjectId, t.name Table_Name, c.name Column_Name,
 ty.name + case when ty.name in ('varchar', 'char', 'varbinary', 'binary') then '(' + case when c.max_length = -1 then 'max' else cast(c.max_length as varchar(10)) end + ')'
  when ty.name in ('nvarchar', 'nchar') then '(' + case when c.max_length = -1 then 'max' else cast(c.max_length / 2 as varchar(10)) end + ')'
  when ty.name in ('decimal', 'numeric') then '(' + cast(c.precision as varchar(10)) + ',' + cast(c.scale as varchar(10)) + ')'
  else '' end Full_Data_Type,
 cast(case when ic.column_id is null then 0 else 1 end as bit) IsPk
from sys.columns c join sys.tables t on t.object_id = c.object_id join sys.types ty on ty.user_type_id = c.user_type_id
left join sys.indexes i on i.object_id = c.object_id and i.is_primary_key = 1
left join sys.index_columns ic on ic.object_id = i.object_id and ic.index_id = i.index_id and ic.column_id = c.column_id
order by c.object_id, c.column_id;
select f.name Constraint_Name, schema_name(ft.schema_id) FK_Schema, ft.name FK_Table, fc.name FK_Column,
 schema_name(pt.schema_id) PK_Schema, pt.name PK_Table, pc.name PK_Column
from sys.foreign_keys f join sys.foreign_key_columns k on k.constraint_object_id = f.object_id
join sys.tables ft on ft.object_id = k.parent_object_id join sys.columns fc on fc.object_id = k.parent_object_id and fc.column_id = k.parent_column_id
join sys.tables pt on pt.object_id = k.referenced_object_id join sys.columns pc on pc.object_id = k.referenced_object_id and pc.column_id = k.referenced_column_id;
select p.object_id ObjectId, p.partition_number PartitionNumber, i.name IndexName, p.rows [Rows], p.data_compression_desc DataCompression
from sys.partitions p join sys.tables t on t.object_id = p.object_id left join sys.indexes i on i.object_id = p.object_id and i.index_id = p.index_id;";

        /// <summary>Reads the tables, columns, foreign keys and partitions of the database, then links them.</summary>
        public async Task RefreshData()
        {
            // InitialCatalog is set to _dbName, so the catalog views are read from that database
            // whatever database the connection string names.
            var builder = new SqlConnectionStringBuilder(_connectionString) { InitialCatalog = _dbName };
            using (var conn = new SqlConnection(builder.ConnectionString))
            {
                await conn.OpenAsync();
                // A fixed 120-second timeout covers all five statements.
                using (var multi = await conn.QueryMultipleAsync(Sql, commandTimeout: 120))
                {
                    TableList = (await multi.ReadAsync<Table>()).ToList();
                    TableSchemas = (await multi.ReadAsync<TableSchema>()).ToList();
                    // A lookup returns an empty sequence for a missing key, so a table with no
                    // listed columns gets an empty list instead of an error.
                    var columns = (await multi.ReadAsync<TableColumn>()).ToLookup(c => c.ObjectId);
                    var keys = (await multi.ReadAsync<SqlForeignKey>()).ToList();
                    _allPartitions = (await multi.ReadAsync<Partition>()).ToList();
                    foreach (var ts in TableSchemas)
                    {
                        ts.Columns = columns[ts.Id].ToList();
                        // Keys are matched by schema and name on either side, so a table gets both
                        // the keys it declares and the keys that reference it.
                        ts.ForeignKeys = keys.Where(k => (k.FK_Schema == ts.Schema && k.FK_Table == ts.Name)
                                                         || (k.PK_Schema == ts.Schema && k.PK_Table == ts.Name)).ToList();
                    }
                }
            }

            // Runs after the reader and connection are closed; it uses only the lists in memory.
            CalculateRelatedTables();
        }

        /// <summary>Takes the lists the service read for this database.</summary>
        public void SetDataFromService(TablesResponse data)
        {
            // A null response or any null list becomes an empty list; tables are not linked to
            // schemas here, CalculateRelatedTables does that.
            TableList = data?.TableList ?? new List<Table>();
            TableSchemas = data?.TableSchemas ?? new List<TableSchema>();
            _allPartitions = data?.TablesPartitionList ?? new List<Partition>();
        }

        /// <summary>
        /// Links each table to its schema, and gives each schema the tables its foreign keys join
        /// (itself first).
        /// </summary>
        public void CalculateRelatedTables()
        {
            foreach (var table in TableList)
                table.TableSchema = TableSchemas.FirstOrDefault(x => x.Schema == table.Schema && x.Name == table.Name);
            foreach (var ts in TableSchemas)
            {
                var related = new List<TableSchema> { ts };
                foreach (var fk in ts.ForeignKeys)
                {
                    // Both ends of each key are taken, one being ts itself, which Contains then
                    // skips; e.g. if Orders references Customers, Customers gets [Customers,
                    // Orders] and Orders gets [Orders, Customers].
                    foreach (var other in TableSchemas.Where(x => (x.Schema == fk.PK_Schema && x.Name == fk.PK_Table)
                                                                  || (x.Schema == fk.FK_Schema && x.Name == fk.FK_Table)))
                    {
                        // Contains compares references, which works because both sides come from
                        // the same TableSchemas list; it also drops the repeats that come from
                        // multi-column keys.
                        if (!related.Contains(other))
                            related.Add(other);
                    }
                }

                ts.RelatedTables = related;
            }
        }

        public void PopulatePartitionsListForTable(int objectId)
        {
            // Replaces the list on each call, sorted by index name, where a heap's null name sorts
            // first, then by partition number.
            TablesPartitionList = _allPartitions.Where(p => p.ObjectId == objectId).OrderBy(p => p.IndexName).ThenBy(p => p.PartitionNumber).ToList();
        }
    }
}
