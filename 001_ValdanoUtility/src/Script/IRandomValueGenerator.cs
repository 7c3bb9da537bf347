/*
 * Produces random values as objects, optionally guided by a parameter; the attributes keep both as
 * methods despite the analysis rule preferring properties.
 */
namespace Valdano.Utility.Script
{
    public interface IRandomValueGenerator
    {
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        object GenerateRandom();

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        object GenerateRandom(object optionalParam);
    }
}
