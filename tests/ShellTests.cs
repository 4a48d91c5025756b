using System;
using System.IO;
using priteZaCommon.Vm.Azure;
using Xunit;

namespace quateRo.Tests
{
    public class ShellTests
    {
        /// <summary>
        /// A server that can't be reached writes its failure to the connectivity log by the same
        /// name that the explorer's "Connectivity Log" menu opens.
        /// </summary>
        [Fact]
        public void ConnectivityFailureGoesToTheLogTheMenuOpens()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var vm = new AzureServerVM("127.0.0.1,1", "u", "p", 60, folder, null, null, true);
            vm.AzureServer.RefreshData();
            vm.AzureServer.RefreshData();

            var lines = File.ReadAllLines(priteZaCommon.Helper.ConnectivityLogFile(folder, priteZaCommon.Helper.MapServerNameToFileName(vm.Name)));
            Assert.Equal(2, lines.Length);
            Assert.Contains("127.0.0.1,1: ", lines[1]);
            Assert.Equal(Path.Combine(folder, "ConnectivityLogs", "HOST_INST.log"), priteZaCommon.Helper.ConnectivityLogFile(folder, priteZaCommon.Helper.MapServerNameToFileName("HOST\\INST")));
        }
    }
}
