/*
 * Wraps a RuleExtents value and compares two ranges by depth and end position only. Duplicate
 * copies the extents through the RuleExtents copy constructor, while the public constructor keeps
 * the passed instance itself.
 */
namespace Rules {
    internal class RuleRange {
        private SpellChecking.RuleExtents extents = new SpellChecking.RuleExtents();

        /// <summary>
        /// Initializes new instance of this class
        /// </summary>
        /// <param name="ruleExtents"></param>
        public RuleRange(SpellChecking.RuleExtents ruleExtents) {
            extents = ruleExtents;
        }
        /// <summary>
        /// Used only by Duplicate, which replaces the initialiser's extents right away.
        /// </summary>
        private RuleRange() {
        }
        internal SpellChecking.RuleExtents GetExtents() {
            return extents;
        }
        internal RuleRange Duplicate() {
            RuleRange newContext = new RuleRange();
            newContext.extents = new SpellChecking.RuleExtents(extents);
            return newContext;
        }

        public static bool operator ==(RuleRange item1, RuleRange item2) {
            if (ReferenceEquals(item1, item2)) return true;
            if (ReferenceEquals(item1, null) || ReferenceEquals(item2, null)) return false;
            // Two ranges whose extents share depth and end compare equal, whatever else the
            // extents hold.
            return (item1.extents.GetDepth() == item2.extents.GetDepth()) &&
                (item1.GetExtents().GetEnd() == item2.GetExtents().GetEnd());
        }

        public static bool operator !=(RuleRange item1, RuleRange item2) {
            return !(item1 == item2);
        }
    }
}
