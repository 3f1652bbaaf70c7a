/*
 * Generic grain base for reference-type state whose WriteStateAsync override only calls the
 * Orleans implementation.
 */
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Grain.State
{
    #region OverwriteGrainSample
    public class OverwriteGrain<T> : Orleans.Grain<T> where T : class
    {
        protected override Task WriteStateAsync()
        {
            return base.WriteStateAsync();
        }
    }
    #endregion
}
