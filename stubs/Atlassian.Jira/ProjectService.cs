// Stand-in for Atlassian.Jira's project service: lists the projects the user can see.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Atlassian.Jira
{
    public class ProjectService
    {
        private readonly Jira _jira;

        internal ProjectService(Jira jira)
        {
            _jira = jira;
        }

        /// <summary>
        /// Takes no CancellationToken here, unlike Atlassian.Jira's GetProjectsAsync, which accepts
        /// an optional one.
        /// </summary>
        public async Task<IEnumerable<Project>> GetProjectsAsync()
        {
            Project[] projects = await _jira.GetAsync<Project[]>("rest/api/2/project").ConfigureAwait(false);
            foreach (Project project in projects)
            {
                project.Jira = _jira;
            }
            return projects;
        }
    }
}
