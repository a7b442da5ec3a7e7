namespace TorviLor.Model
{
    using Bhaptics.Tact;

    /// <summary>
    /// A pattern project registered under a client key.
    /// </summary>
    public class RegisterRequest
    {
        public string Key { get; set; }

        public Project Project { get; set; }
    }
}
