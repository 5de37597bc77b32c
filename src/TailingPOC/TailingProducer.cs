namespace TailingPOC
{
    /// <summary>
    /// Tails the items stream for one target, counting the items that match it.
    /// </summary>
    public class TailingProducer<TTarget, TItem>
    {
        /// <summary>
        /// One producer per target. Track changes Count, which counts only the items that passed
        /// itemPredicate.
        /// </summary>
        public TailingProducer(TTarget target)
        {
            Target = target;
        }

        public TTarget Target { get; private set; }

        /// <summary>
        /// How many items have matched the target so far.
        /// </summary>
        public int Count { get; internal set; }
    }
}
