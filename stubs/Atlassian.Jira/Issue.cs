// Stand-in for Atlassian.Jira's Issue, IssueService and ComparableString: an issue is created with
// POST rest/api/2/issue, read with GET rest/api/2/issue/{key} and moved on through its workflow
// with rest/api/2/issue/{key}/transitions.
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace Atlassian.Jira
{
    public class Issue
    {
        private readonly Jira _jira;
        private readonly string _project;

        internal Issue(Jira jira, string project)
        {
            _jira = jira;
            _project = project;
        }

        /// <summary>The issue's key ("OPS-12"), set once it exists on the server.</summary>
        public ComparableString Key { get; private set; }
        public IssueType Type { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }

        /// <summary>Creates the issue on the server (an issue that exists is not changed).</summary>
        public async Task SaveChangesAsync()
        {
            // In this stub, an issue that already has a key is left unchanged. Atlassian.Jira's
            // SaveChangesAsync instead sends the changed fields of an existing issue to the
            // server.
            if (Key != null)
            {
                return;
            }
            var fields = new IssueFields { Project = new KeyRef { Key = _project }, Type = Type, Summary = Summary, Description = Description };
            var created = await _jira.PostAsync<IssueData>("rest/api/2/issue", new IssueData { Fields = fields }).ConfigureAwait(false);
            Key = new ComparableString(created.Key);
        }

        /// <summary>
        /// Moves the issue on by the transition of that name among those its workflow offers now.
        /// </summary>
        public async Task WorkflowTransitionAsync(string actionName)
        {
            var path = "rest/api/2/issue/" + Uri.EscapeDataString(Key.Value) + "/transitions";
            var offered = await _jira.GetAsync<TransitionList>(path).ConfigureAwait(false);
            // This stub matches a transition by name only. Atlassian.Jira also accepts the
            // transition's id.
            var transition = offered.Transitions?.FirstOrDefault(x => string.Equals(x.Name, actionName, StringComparison.OrdinalIgnoreCase));
            if (transition == null)
            {
                throw new InvalidOperationException($"Issue {Key.Value} has no transition '{actionName}'");
            }
            await _jira.PostAsync<object>(path, new TransitionRequest { Transition = new Transition { Id = transition.Id } }).ConfigureAwait(false);
        }

        internal static Issue FromData(Jira jira, IssueData data)
        {
            return new Issue(jira, data.Fields?.Project?.Key)
            {
                Key = new ComparableString(data.Key),
                Type = data.Fields?.Type,
                Summary = data.Fields?.Summary,
                Description = data.Fields?.Description
            };
        }
    }

    public class IssueService
    {
        private readonly Jira _jira;

        internal IssueService(Jira jira)
        {
            _jira = jira;
        }

        public async Task<Issue> GetIssueAsync(string issueKey)
        {
            var data = await _jira.GetAsync<IssueData>("rest/api/2/issue/" + Uri.EscapeDataString(issueKey)).ConfigureAwait(false);
            return Issue.FromData(_jira, data);
        }
    }

    /// <summary>
    /// This stub only holds the text. Unlike Atlassian.Jira's ComparableString, it has no
    /// comparison or equality with plain strings.
    /// </summary>
    public class ComparableString
    {
        public ComparableString(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override string ToString()
        {
            return Value;
        }
    }

    [DataContract]
    internal class IssueData
    {
        [DataMember(Name = "key", EmitDefaultValue = false)] public string Key { get; set; }
        [DataMember(Name = "fields", EmitDefaultValue = false)] public IssueFields Fields { get; set; }
    }

    [DataContract]
    internal class IssueFields
    {
        [DataMember(Name = "project", EmitDefaultValue = false)] public KeyRef Project { get; set; }
        [DataMember(Name = "issuetype", EmitDefaultValue = false)] public IssueType Type { get; set; }
        [DataMember(Name = "summary", EmitDefaultValue = false)] public string Summary { get; set; }
        [DataMember(Name = "description", EmitDefaultValue = false)] public string Description { get; set; }
    }

    [DataContract]
    internal class KeyRef
    {
        [DataMember(Name = "key")] public string Key { get; set; }
    }

    [DataContract]
    internal class TransitionList
    {
        [DataMember(Name = "transitions")] public Transition[] Transitions { get; set; }
    }

    [DataContract]
    internal class Transition
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "name", EmitDefaultValue = false)] public string Name { get; set; }
    }

    [DataContract]
    internal class TransitionRequest
    {
        [DataMember(Name = "transition")] public Transition Transition { get; set; }
    }
}
