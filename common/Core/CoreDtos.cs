using System;
using System.Runtime.Serialization;

namespace priteZaCommon
{
    public delegate void ExceptionEmittedEventHandler(object sender, Exception exception);

    /// <summary>
    /// The detail of a fault the service returns (FaultException&lt;MyException&gt;).
    /// </summary>
    [DataContract]
    public class MyException
    {
        [DataMember] public string Message { get; set; }
    }
}

namespace priteZaCommon.DTO
{
    /// <summary>
    /// Base of the status snapshots the service pushes for each monitored instance.
    /// </summary>
    [DataContract]
    public class ServerResponse
    {
    }

    /// <summary>
    /// One day (yyyyMMdd) for which an instance has logged history.
    /// </summary>
    [DataContract]
    public class HistoryInstanceDate
    {
        [DataMember] public int LogDate { get; set; }
        [DataMember] public bool Selected { get; set; }
    }
}
