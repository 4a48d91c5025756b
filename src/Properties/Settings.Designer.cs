namespace quateRo.Properties
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AWSKey
        {
            get { return ((string)(this["AWSKey"])); }
            set { this["AWSKey"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AWSRegion
        {
            get { return ((string)(this["AWSRegion"])); }
            set { this["AWSRegion"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AWSSecretHash
        {
            get { return ((string)(this["AWSSecretHash"])); }
            set { this["AWSSecretHash"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool AutoFormatSql
        {
            get { return ((bool)(this["AutoFormatSql"])); }
            set { this["AutoFormatSql"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AzureClientId
        {
            get { return ((string)(this["AzureClientId"])); }
            set { this["AzureClientId"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AzureClientSecretHash
        {
            get { return ((string)(this["AzureClientSecretHash"])); }
            set { this["AzureClientSecretHash"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AzureRegion
        {
            get { return ((string)(this["AzureRegion"])); }
            set { this["AzureRegion"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AzureTenantId
        {
            get { return ((string)(this["AzureTenantId"])); }
            set { this["AzureTenantId"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int BackgroundSamplingIntervalMinutes
        {
            get { return ((int)(this["BackgroundSamplingIntervalMinutes"])); }
            set { this["BackgroundSamplingIntervalMinutes"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int BalloonPopupMinIntervalSeconds
        {
            get { return ((int)(this["BalloonPopupMinIntervalSeconds"])); }
            set { this["BalloonPopupMinIntervalSeconds"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CheckForProgramUpdates
        {
            get { return ((bool)(this["CheckForProgramUpdates"])); }
            set { this["CheckForProgramUpdates"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CheckStatusList
        {
            get { return ((bool)(this["CheckStatusList"])); }
            set { this["CheckStatusList"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ConnectedServiceVersion
        {
            get { return ((string)(this["ConnectedServiceVersion"])); }
            set { this["ConnectedServiceVersion"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1000")]
        public int DefaultExEventSlowThresholdMs
        {
            get { return ((int)(this["DefaultExEventSlowThresholdMs"])); }
            set { this["DefaultExEventSlowThresholdMs"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int DefaultRefreshInterval
        {
            get { return ((int)(this["DefaultRefreshInterval"])); }
            set { this["DefaultRefreshInterval"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool DisplayPopupNotifications
        {
            get { return ((bool)(this["DisplayPopupNotifications"])); }
            set { this["DisplayPopupNotifications"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string EmailFrom
        {
            get { return ((string)(this["EmailFrom"])); }
            set { this["EmailFrom"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool EnableSSL
        {
            get { return ((bool)(this["EnableSSL"])); }
            set { this["EnableSSL"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ExcelOutputFolder
        {
            get { return ((string)(this["ExcelOutputFolder"])); }
            set { this["ExcelOutputFolder"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool GroupAlertsEmail
        {
            get { return ((bool)(this["GroupAlertsEmail"])); }
            set { this["GroupAlertsEmail"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int IgnoreReoccuringAlertMinutes
        {
            get { return ((int)(this["IgnoreReoccuringAlertMinutes"])); }
            set { this["IgnoreReoccuringAlertMinutes"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public int IndividualLogMaxSizeMb
        {
            get { return ((int)(this["IndividualLogMaxSizeMb"])); }
            set { this["IndividualLogMaxSizeMb"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string InstallationId
        {
            get { return ((string)(this["InstallationId"])); }
            set { this["InstallationId"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool IsManualActivityRefresh
        {
            get { return ((bool)(this["IsManualActivityRefresh"])); }
            set { this["IsManualActivityRefresh"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool JiraAutoComplete
        {
            get { return ((bool)(this["JiraAutoComplete"])); }
            set { this["JiraAutoComplete"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Bug")]
        public string JiraIssueType
        {
            get { return ((string)(this["JiraIssueType"])); }
            set { this["JiraIssueType"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string JiraKey
        {
            get { return ((string)(this["JiraKey"])); }
            set { this["JiraKey"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string JiraProject
        {
            get { return ((string)(this["JiraProject"])); }
            set { this["JiraProject"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string JiraServerUrl
        {
            get { return ((string)(this["JiraServerUrl"])); }
            set { this["JiraServerUrl"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string JiraUser
        {
            get { return ((string)(this["JiraUser"])); }
            set { this["JiraUser"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2000-01-01")]
        public global::System.DateTime LastStatusCheck
        {
            get { return ((global::System.DateTime)(this["LastStatusCheck"])); }
            set { this["LastStatusCheck"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int LogExePlanThresholdSeconds
        {
            get { return ((int)(this["LogExePlanThresholdSeconds"])); }
            set { this["LogExePlanThresholdSeconds"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogFirstChangeExceptions
        {
            get { return ((bool)(this["LogFirstChangeExceptions"])); }
            set { this["LogFirstChangeExceptions"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LogFolder
        {
            get { return ((string)(this["LogFolder"])); }
            set { this["LogFolder"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MainWindowPlacement
        {
            get { return ((string)(this["MainWindowPlacement"])); }
            set { this["MainWindowPlacement"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PagerDutyIntegrationKey
        {
            get { return ((string)(this["PagerDutyIntegrationKey"])); }
            set { this["PagerDutyIntegrationKey"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool PersistGridUi
        {
            get { return ((bool)(this["PersistGridUi"])); }
            set { this["PersistGridUi"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PreviousRunConnMode
        {
            get { return ((string)(this["PreviousRunConnMode"])); }
            set { this["PreviousRunConnMode"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30")]
        public int QueryTimeoutSeconds
        {
            get { return ((int)(this["QueryTimeoutSeconds"])); }
            set { this["QueryTimeoutSeconds"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ReportAnonymizedMetrics
        {
            get { return ((bool)(this["ReportAnonymizedMetrics"])); }
            set { this["ReportAnonymizedMetrics"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int RetryConnectionMinutes
        {
            get { return ((int)(this["RetryConnectionMinutes"])); }
            set { this["RetryConnectionMinutes"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SMTPCc
        {
            get { return ((string)(this["SMTPCc"])); }
            set { this["SMTPCc"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SMTPPassword
        {
            get { return ((string)(this["SMTPPassword"])); }
            set { this["SMTPPassword"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("25")]
        public string SMTPPort
        {
            get { return ((string)(this["SMTPPort"])); }
            set { this["SMTPPort"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SMTPServer
        {
            get { return ((string)(this["SMTPServer"])); }
            set { this["SMTPServer"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SMTPTo
        {
            get { return ((string)(this["SMTPTo"])); }
            set { this["SMTPTo"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SMTPUser
        {
            get { return ((string)(this["SMTPUser"])); }
            set { this["SMTPUser"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SendGridApiKey
        {
            get { return ((string)(this["SendGridApiKey"])); }
            set { this["SendGridApiKey"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("localhost")]
        public string ServiceIpAddress
        {
            get { return ((string)(this["ServiceIpAddress"])); }
            set { this["ServiceIpAddress"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ServicePw
        {
            get { return ((string)(this["ServicePw"])); }
            set { this["ServicePw"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ServiceRole
        {
            get { return ((string)(this["ServiceRole"])); }
            set { this["ServiceRole"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ShowServerGroups
        {
            get { return ((bool)(this["ShowServerGroups"])); }
            set { this["ShowServerGroups"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowStartupTipsBox
        {
            get { return ((bool)(this["ShowStartupTipsBox"])); }
            set { this["ShowStartupTipsBox"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SlackChannel
        {
            get { return ((string)(this["SlackChannel"])); }
            set { this["SlackChannel"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool SlackIncludeMinor
        {
            get { return ((bool)(this["SlackIncludeMinor"])); }
            set { this["SlackIncludeMinor"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool SlackSendSummary
        {
            get { return ((bool)(this["SlackSendSummary"])); }
            set { this["SlackSendSummary"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SlackUrl
        {
            get { return ((string)(this["SlackUrl"])); }
            set { this["SlackUrl"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SlackUserName
        {
            get { return ((string)(this["SlackUserName"])); }
            set { this["SlackUserName"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string StatusListUrl
        {
            get { return ((string)(this["StatusListUrl"])); }
            set { this["StatusListUrl"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TeamsMajorAlertWebHookUrl
        {
            get { return ((string)(this["TeamsMajorAlertWebHookUrl"])); }
            set { this["TeamsMajorAlertWebHookUrl"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TeamsMinorAlertWebHookUrl
        {
            get { return ((string)(this["TeamsMinorAlertWebHookUrl"])); }
            set { this["TeamsMinorAlertWebHookUrl"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1000")]
        public int TotalLogsMaxSizeMb
        {
            get { return ((int)(this["TotalLogsMaxSizeMb"])); }
            set { this["TotalLogsMaxSizeMb"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("OFFICIAL")]
        public string UpdateStream
        {
            get { return ((string)(this["UpdateStream"])); }
            set { this["UpdateStream"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string UpdateUrlBeta
        {
            get { return ((string)(this["UpdateUrlBeta"])); }
            set { this["UpdateUrlBeta"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string UpdateUrlRelease
        {
            get { return ((string)(this["UpdateUrlRelease"])); }
            set { this["UpdateUrlRelease"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string WebProxyPassword
        {
            get { return ((string)(this["WebProxyPassword"])); }
            set { this["WebProxyPassword"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string WebProxyUrl
        {
            get { return ((string)(this["WebProxyUrl"])); }
            set { this["WebProxyUrl"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string WebProxyUserName
        {
            get { return ((string)(this["WebProxyUserName"])); }
            set { this["WebProxyUserName"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool WriteToLog
        {
            get { return ((bool)(this["WriteToLog"])); }
            set { this["WriteToLog"] = value; }
        }
    }
}
