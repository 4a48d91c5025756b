using System;
using Xunit;
using Xunit.Abstractions;
namespace quateRo.Tests
{
    public class ScratchTmp
    {
        private readonly ITestOutputHelper o;
        public ScratchTmp(ITestOutputHelper o) { this.o = o; }
        [Fact] public void A() { try { o.WriteLine(new quateRo.ViewModel.Sql.SqlServerVMDt().ToString()); } catch (Exception e) { o.WriteLine(e.ToString()); throw; } }
        [Fact] public void B() { try { o.WriteLine(quateRo.App.IsLiteModeEnabled.ToString()); } catch (Exception e) { o.WriteLine(e.ToString()); throw; } }
    }
}
