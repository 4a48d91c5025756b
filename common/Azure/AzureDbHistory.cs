using System.Runtime.Serialization;

namespace priteZaCommon.DTO.Azure
{
    /// <summary>
    /// The logged history of an Azure SQL database over the loaded days (the series kept by
    /// HistoryDataBase).
    /// </summary>
    [DataContract]
    public class AzureDbHistory : HistoryDataBase
    {
    }
}
