namespace priteZaCommon.Model.Sql
{
    /// <summary>
    /// The SQL Server model is the model its alerter tests (ExecuteEveryMinuteQueries and
    /// CurrentlyDisplayedAlerts are in the model's main part).
    /// </summary>
    public partial class SqlServer : IAlertingModel
    {
    }
}
