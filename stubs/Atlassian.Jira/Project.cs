// Stand-in for Atlassian.Jira's Project: one project as the REST API lists it.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace Atlassian.Jira
{
    [DataContract]
    public class Project
    {
        [DataMember(Name = "key")]
        public string Key { get; set; }

        [DataMember(Name = "issueTypes")]
        private IssueType[] IssueTypes { get; set; }

        internal Jira Jira { get; set; }

        /// <summary>
        /// Reads the project on its own (GET rest/api/2/project/{key}), whose answer carries its
        /// issue types.
        /// </summary>
        public async Task<IEnumerable<IssueType>> GetIssueTypesAsync()
        {
            Project detail = await Jira.GetAsync<Project>("rest/api/2/project/" + Uri.EscapeDataString(Key)).ConfigureAwait(false);
            return detail.IssueTypes ?? new IssueType[0];
        }
    }
}
