// Stand-in for the CAD host: small collection helpers and patterns, only as far as src/ uses them.
// Not the real host.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace OblaLio.Collections
{
    [Serializable]
    public struct Pair<T1, T2> : IComparable
    {
        public Pair(T1 first, T2 second)
        {
            First = first;
            Second = second;
        }

        public T1 First { get; }
        public T2 Second { get; }

        public int CompareTo(object obj)
        {
            var other = (Pair<T1, T2>)obj;
            int result = Comparer<T1>.Default.Compare(First, other.First);
            return result != 0 ? result : Comparer<T2>.Default.Compare(Second, other.Second);
        }
    }

    public static class EmptyArray<T>
    {
        public static readonly T[] Default = new T[0];
    }

    public static class EmptyDictionary<TKey, TValue>
    {
        public static readonly IDictionary<TKey, TValue> Default = new ReadOnlyDictionary<TKey, TValue>(new Dictionary<TKey, TValue>());
    }

    public static class EmptyCollection<T>
    {
        public static readonly ICollection<T> Default = new ReadOnlyCollection<T>(new T[0]);
    }

    public static class CollectionHelper
    {
        public static T GetFirstMember<T>(IEnumerable<T> items) { return items.First(); }

        // Adds the pairs to target, making it first when it is null.
        public static void CopyDictionaryOnto<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> pairs, ref Dictionary<TKey, TValue> target)
        {
            if (target == null)
                target = new Dictionary<TKey, TValue>();
            foreach (var pair in pairs)
                target[pair.Key] = pair.Value;
        }
    }
}

namespace OblaLio.Closures
{
    public static class Walk
    {
        public static IEnumerable<T> Over<T>(params T[] items) { return items; }
    }
}

namespace OblaLio.Commands
{
    public interface IPatternBase { }

    public interface IEvaluationPattern : IPatternBase
    {
        IList<IEvaluationPatternMember> Members { get; }
    }

    public interface IEvaluationPatternMember
    {
        ICollection<IEvaluation> Evaluations { get; }
    }

    public class Pattern : IEvaluationPattern
    {
        public IList<IEvaluationPatternMember> Members { get; } = new List<IEvaluationPatternMember>();
    }

    public class PatternMember : IEvaluationPatternMember
    {
        public ICollection<IEvaluation> Evaluations { get; } = new List<IEvaluation>();
    }
}
