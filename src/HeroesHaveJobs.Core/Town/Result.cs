namespace HeroesHaveJobs.Core.Town
{
    /// <summary>What a command did: Ok, or the short sentence that says why not.</summary>
    public sealed class Result
    {
        public bool Ok { get; }
        public string Error { get; }

        private Result(bool ok, string error) { Ok = ok; Error = error; }

        public static Result Success { get; } = new Result(true, null);
        public static Result Fail(string error) => new Result(false, error);
    }
}
