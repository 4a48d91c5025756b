/*
 * Holds the display model for one statement of a SQL Server execution plan: compile figures,
 * warnings, statistics used, missing-index suggestions and its operators. CalcCosts totals the
 * operators' estimated costs and then gives each operator its share, so it must run after
 * Operations is filled and before FormattedEstimatedCostPc is read. MissingIndex turns its column
 * lists into a CREATE NONCLUSTERED INDEX script. SqlExecutionPlanOperationDt adds cost, row size
 * and formatted text to the common operation type.
 */
using System;
using System.Collections.Generic;
using priteZaCommon;
using System.Xml.Linq;
using System.Linq;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;

namespace quateRo.Model.Sql
{
    public class SqlExecutionPlanStatement
    {
        public string SqlText { get; set; }

        public double PlanSize { get; set; }

        public double EstRows { get; set; }

        public int DegreeOfParallelism { get; set; }

        public string NonParallelPlanReason { get; set; }

        public double CompileTime { get; set; }

        public double CompileCPU { get; set; }
        public double CompileMemory { get; set; }
        
        public string OptimizerStatsUsage { get; set; }

        public string StatementOptmEarlyAbortReason { get; set; }

        public List<String> Warnings { get; set; }

        public List<StatisticsInfo> StatsUsage { get; set; }

        /// <summary>
        /// The cast to int drops any fraction before formatting, so 1536.7 is formatted as 1536
        /// bytes.
        /// </summary>
        public string FormattedPlanSize => Helper.FormatBytesToString((int)PlanSize);

        public List<string> CompileTimeParameters { get; set; }

        public double CostRelToBatch { get; set; }

        /// <summary>
        /// P1 multiplies by 100 and keeps one decimal, so 0.253 shows as about 25.3%, with
        /// culture-dependent spacing and symbol placement.
        /// </summary>
        public string FormattedCostRelToBatch => CostRelToBatch.ToString("P1");

        public double TotalCost { get; set; }

        public int OperatorCount => Operations.Count;

        public List<SqlExecutionPlanOperationDt> Operations { get; set; }

        /// <summary>
        /// The list is created once and has no setter, so callers add suggestions to it rather than
        /// replacing it.
        /// </summary>
        public List<MissingIndex> MissingIndexes { get; } = new List<MissingIndex>();

        public SqlExecutionPlanStatement()
        {
            Operations = new List<SqlExecutionPlanOperationDt>();
            Warnings = new List<String>();
            StatsUsage = new List<StatisticsInfo>();
            CompileTimeParameters = new List<string>();
        }

        /// <summary>
        /// Two passes are needed because each share depends on the finished total. For example,
        /// costs 0.2, 0.6 and 0.2 give a TotalCost of 1.0 and shares of 0.2, 0.6 and 0.2. An empty
        /// list leaves TotalCost at 0, and a total of zero makes every share NaN rather than
        /// throwing.
        /// </summary>
        public void CalcCosts()
        {
            // Resetting the total keeps repeated calls from adding onto an earlier sum.
            TotalCost = 0;
            foreach (SqlExecutionPlanOperationDt sqlExecutionPlanNodeDt in Operations)
            {
                TotalCost = TotalCost + sqlExecutionPlanNodeDt.EstimatedOperatorCost;
            }

            foreach (SqlExecutionPlanOperationDt sqlExecutionPlanOperationDt in Operations)
            {
                sqlExecutionPlanOperationDt.EstimatedCostPc = sqlExecutionPlanOperationDt.EstimatedOperatorCost / TotalCost;
            }
        }
    }

    public class MissingIndex
    {

        public string Impact { get; set; }

        public string Database { get; set; }

        public string Schema { get; set; }

        public string Table { get; set; }

        public List<string> IncludeColumns { get; set; }

        public List<string> EqualityColumns { get; set; }

        public List<string> InequalityColumns { get; set; }

        public string IncludeColumnsSummary => string.Join(",", IncludeColumns);

        public string EqualityColumnsSummary => EqualityColumns.Count > 0 ? string.Join(",", EqualityColumns) : "";

        public string InequalityColumnsSummary => InequalityColumns.Count > 0 ? string.Join(",", InequalityColumns) : "";

        public MissingIndex()
        {
            IncludeColumns = new List<string>();
            EqualityColumns = new List<string>();
            InequalityColumns = new List<string>();
        }

        /// <summary>
        /// Column names are inserted as stored, and the index name is left as a placeholder to
        /// edit. For example, schema dbo, table Orders, equality a, inequality b and include c give
        /// ON dbo.Orders (a,b) followed by INCLUDE (c).
        /// </summary>
        public string GetTsql()
        {
            var tsql = $"CREATE NONCLUSTERED INDEX <choose_a_name>\n";

            tsql += $"ON {Schema}.{Table} ({EqualityColumnsSummary}{(EqualityColumns.Count > 0 ? "," : "")}{InequalityColumnsSummary})\n";

            // The INCLUDE clause is left out entirely when there are no include columns.
            if (IncludeColumns.Count > 0)
            {
                tsql += $"INCLUDE ({IncludeColumnsSummary})";
            }
            return tsql;
        }
    }

    public class StatisticsInfo
    {
        public string Database { get; set; }

        public string Schema { get; set; }

        public string Table { get; set; }

        public string Statistics { get; set; }

        public float SamplingPercent { get; set; }

        public long ModificationCount { get; set; }

        public string LastUpdate { get; set; }
    }

    public class SqlExecutionPlanOperationDt : SqlExecutionPlanOperation
    {
        //parameters which need to be set
        public double EstimatedTotalSubtreeCost { get; set; }

        public double EstimatedOperatorCost { get; set; }

        /// <summary>
        /// Adds the IO and CPU estimates, the same sum the plan parser stores in
        /// EstimatedOperatorCost, so 0.003 plus 0.0001 gives 0.0031.
        /// </summary>
        public double TotalEstCost => this.EstimatedIO + this.EstimatedCPU;

        public XElement NodeXmlIncChildren { get; set; }

        public int AvgRowSize { get; set; }

        //virtual/convenience properties
        public string Parallel { get; set; }

        public string EstExecutions { get; set; }

        //Formatted properties for display

        public string FormattedEstimatedCostPc => this.EstimatedCostPc.ToString("P1");

        public string FormattedEstimatedDataThroughput
        {
            get
            {
                // Rows times row size is truncated to int bytes, so 1000.5 rows at 40 bytes gives
                // 40020.
                var throughPut = (int)(this.EstimatedRows * AvgRowSize);
                return Helper.FormatBytesToString(throughPut);
            }
        }

        /// <summary>
        /// N5 keeps five decimals with culture-specific separators, so 0.0031 shows as 0.00310.
        /// </summary>
        public string FormattedEstIo => this.EstimatedIO.ToString("N5");

        public string FormattedEstCpu => this.EstimatedCPU.ToString("N5");

        public string FormattedTotalEstCost => this.TotalEstCost.ToString("N5");

        public string FormattedAvgRowSize => Helper.FormatBytesToString(this.AvgRowSize);

        /// <summary>
        /// A missing rebind estimate shows as an empty cell. Otherwise the value gets one decimal,
        /// so 3 becomes 3.0.
        /// </summary>
        public string FormattedRebinds => EstimateRebinds == null ? "" : ((double)EstimateRebinds).ToString("N1");

        public string FormattedRewinds => EstimateRewinds == null ? "" : ((double)EstimateRewinds).ToString("N1");

        public string FormattedCost => EstimateRewinds == null ? "" : ((double)EstimateRewinds).ToString("N1");
    }
}
