/*
 * One pie slice: a wait type, its time in milliseconds and its label text.
 */
namespace quateRo.ViewModel.Sql;

public class WaitForPieChart
{
    public WaitForPieChart()
    {
    }


    public long TimeMs
    {
        get;
        set;
    }

    public string WaitType
    {
        get;
        set;
    }

    public string WaitTypePlusPc
    {
        get;
        set;
    }

}
