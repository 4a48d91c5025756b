// Stand-in for Atlassian.Jira's IssueType: an issue type of a project; shown by its name.
using System.Runtime.Serialization;

namespace Atlassian.Jira
{
    [DataContract]
    public class IssueType
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        public static implicit operator IssueType(string name)
        {
            return new IssueType { Name = name };
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
