namespace quateRo.Infrastructure
{
    public static class Common
    {
        /// <summary>The help page that the Help command opens: the program's site.</summary>
        public const string appGettingStartedUri = App.CompanyUrl;
    }
}
