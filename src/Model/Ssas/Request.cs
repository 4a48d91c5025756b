/*
 * Holds one request's details as a struct, so every assignment or collection read makes a copy.
 * Changing a copy taken from a list leaves the stored element unchanged.
 */
namespace quateRo.Model.Ssas
{
    public struct Request
    {
        public string SessionId { get; set; }
        public string Status { get; set; }
        public string WaitType { get; set; }
        public string LastWaitType { get; set; }
        public long WaitTime { get; set; }
        public string SchedulerId { get; set; }
        public string StartTime { get; set; }
        public long Reads { get; set; }
        public long Writes { get; set; }
        public long LogicalReads { get; set; }
        public string DbName { get; set; }
        public string User { get; set; }
        public string BlockingSpid { get; set; }
        public string Query { get; set; }
    }
}
