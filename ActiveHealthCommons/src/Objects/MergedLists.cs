/*
 * Pairs two lists of one element type, ToReturn and ToWrite, each created empty so callers can add
 * without null checks.
 */
namespace IXVEVO.ActiveHealth.Commons.Objects
{
    public class MergedLists<T>
    {
        public MergedLists()
        {
            ToReturn = new System.Collections.Generic.List<T>();
            ToWrite = new System.Collections.Generic.List<T>();
        }
        public System.Collections.Generic.List<T> ToReturn { get; set; }
        public System.Collections.Generic.List<T> ToWrite { get; set; }
    }
}
