namespace TorviLor.Model
{
    using System.Collections.Generic;

    /// <summary>
    /// One message from a /v2/feedbacks client: patterns to register, then things to play.
    /// </summary>
    public class PlayerRequest
    {
        public List<RegisterRequest> Register { get; set; }

        public List<SubmitRequest> Submit { get; set; }
    }
}
