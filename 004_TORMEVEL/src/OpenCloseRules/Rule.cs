/*
 * Pairs a relevance predicate, Trigger, with a test predicate, Condition.
 */
using System;

namespace TORMEVEL.OpenCloseRules
{
    public class Rule<T>
    {
        public Func<T, bool> Trigger { get; set; }
        public Func<T, bool> Condition { get; set; }
    }
}
