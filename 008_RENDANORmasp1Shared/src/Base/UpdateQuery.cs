namespace RENDANOR.masp1.Shared.Base
{
    /// <summary>
    /// One value asked of the update server, and its answer.
    /// </summary>
    public class UpdateQuery
    {
        public UpdateQuery(string requestModule, string requestKey)
        {
            RequestModule = requestModule;
            RequestKey = requestKey;
        }

        public string RequestModule { get; }
        public string RequestKey { get; }
        public bool ResponseValid { get; set; }
        public string ResponseValue { get; set; }
    }
}
