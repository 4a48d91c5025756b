/*
 * Checks the static plan parser on a small show-plan document, and the SqlQueries refresh and plan
 * calls against a connection string at port 1 with a one-second timeout. The parser is checked for
 * each operator's parent and cost share. The unreachable case checks that the lists stay as they
 * were and that the plan calls return empty results.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Model.Sql;
using Xunit;

namespace quateRo.Tests
{
    /// <summary>The query lists' plan parsing and their behaviour when the server cannot be reached.</summary>
    public class SqlQueriesTests
    {
        /// <summary>
        /// Four nested operators: node 0 holds 1 and 2, and node 2 holds 3 under a ComputeScalar
        /// element.
        /// </summary>
        private const string ShowPlan = @"<ShowPlanXML xmlns=""http://schemas.microsoft.com/sqlserver/2004/07/showplan"" Version=""1.5"">
<BatchSequence><Batch><Statements><StmtSimple StatementText=""select 1"">
<QueryPlan>
 <RelOp NodeId=""0"" PhysicalOp=""Nested Loops"" LogicalOp=""Inner Join"" EstimateRows=""10"" EstimateIO=""0"" EstimateCPU=""0.0001"" EstimatedTotalSubtreeCost=""0.02"" EstimatedExecutionMode=""Row"">
  <NestedLoops Optimized=""0"">
   <RelOp NodeId=""1"" PhysicalOp=""Index Seek"" LogicalOp=""Index Seek"" EstimateRows=""10"" EstimateIO=""0.003"" EstimateCPU=""0.0001"" EstimatedTotalSubtreeCost=""0.003""/>
   <RelOp NodeId=""2"" PhysicalOp=""Compute Scalar"" LogicalOp=""Compute Scalar"" EstimateRows=""1"" EstimatedTotalSubtreeCost=""0.007"">
    <ComputeScalar>
     <RelOp NodeId=""3"" PhysicalOp=""Key Lookup"" LogicalOp=""Clustered Index Seek"" EstimateRows=""1"" EstimateRebinds=""9"" EstimatedTotalSubtreeCost=""0.006""/>
    </ComputeScalar>
   </RelOp>
  </NestedLoops>
 </RelOp>
</QueryPlan></StmtSimple></Statements></Batch></BatchSequence></ShowPlanXML>";

        [Fact]
        public void PlanOperatorsHaveTheirParentAndOwnCostShare()
        {
            var ops = SqlQueries.ParsePlanOperations(ShowPlan);

            Assert.Equal(new[] { -1, 0, 0, 2 }, ops.Select(o => o.ParentNodeId));
            // Each share is the node's subtree cost minus its children's, over the root's 0.02.
            // Node 0 is 0.02 − 0.003 − 0.007 = 0.01, which is 50%; node 1 is 0.003, 15%; node 2 is
            // 0.007 − 0.006 = 0.001, 5%; node 3 is 0.006, 30%.
            Assert.Equal(new[] { 50d, 15, 5, 30 }, ops.Select(o => System.Math.Round(o.EstimatedCostPc, 6)));
            Assert.Equal("Key Lookup", ops[3].PhysicalOperator);
            Assert.Equal(9, ops[3].EstimateRebinds);
            // Truncated XML yields an empty list.
            Assert.Empty(SqlQueries.ParsePlanOperations("<ShowPlanXML><RelOp"));
        }

        [Fact]
        public async Task UnreachableServerKeepsThePreviousListsAndGivesNoPlan()
        {
            var queries = new SqlQueries("db1", "Data Source=localhost,1;Connect Timeout=1");
            var previous = new List<SqlQuery> { new SqlQuery { query_text = "select 1" } };
            // The list is set beforehand so the test can check that the failed refresh keeps this
            // same instance.
            queries.ListSlowQueries = previous;

            await queries.RefreshSlowQueries();
            await queries.RefreshExePlanOperationsAsync("0x06");

            Assert.Same(previous, queries.ListSlowQueries);
            Assert.Equal("", await queries.GetExePlan("0x06"));
            Assert.Empty(queries.ListExecutionPlanOperations);
        }
    }
}
