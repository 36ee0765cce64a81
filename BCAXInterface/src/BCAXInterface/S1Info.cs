#pragma warning disable IDE1006 // Naming Styles
#pragma warning disable CA1707 // Identifiers should not contain underscores
#pragma warning disable CA1051 // Do not declare visible instance fields
#pragma warning disable CS0169 // The field is never used
namespace BCAXInterface
{
    public class S1Info
    {
        /// <summary>
        /// Identifies the session the first-step data belongs to.
        /// </summary>
        public uint BcaSessionId;
        /// <summary>
        /// First-step data carried with its session.
        /// </summary>
        public string S1Data;
    }
}
#pragma warning restore CS0169 // The field is never used
#pragma warning restore CA1051 // Do not declare visible instance fields
#pragma warning restore CA1707 // Identifiers should not contain underscores
#pragma warning restore IDE1006 // Naming Styles
