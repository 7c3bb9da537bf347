namespace Valdano.Utility.Script
{
    /// <summary>
    /// Marks an object as a script event and says whether its value may be edited.
    /// </summary>
    public interface IValdanoScriptEvent
    {
        /// <summary>
        /// Should be true unless, for example, you want to protect particular eventType values to be output-only
        /// </summary>
        bool EventAllowsValueModification { get; }
    }
}
