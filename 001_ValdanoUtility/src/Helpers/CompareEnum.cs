#region

#endregion

namespace Valdano.Utility.Helpers
{
    /// <summary>
    /// Members have no explicit values, so GreaterThan is 0, LessThan 1 and Equal 2; reordering
    /// changes stored values.
    /// </summary>
    public enum CompareEnum
    {
        GreaterThan, //Shows a comparison is trending higher
        LessThan, //Shows a comparison is trending lower
        Equal //Shows a comparison is equal to a value
    }
}
