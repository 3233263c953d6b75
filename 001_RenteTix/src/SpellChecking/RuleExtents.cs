using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace SpellChecking
{
    /// <summary>
    /// The highlighting state: a stack of rule sets and open spans, enumerated from the top.
    /// </summary>
    internal class RuleExtents : IEnumerable<RunEntry>
    {
        private List<RunEntry> entries = new List<RunEntry>();

        private string key;

        internal RuleExtents()
        {
        }

        internal RuleExtents(RuleExtents other)
        {
            this.entries = new List<RunEntry>(other.entries);
            this.key = other.key;
        }

        internal void Push(RunEntry entry)
        {
            this.entries.Add(entry);
            this.key = null;
        }

        internal void Pop()
        {
            this.entries.RemoveAt(this.entries.Count - 1);
            this.key = null;
        }

        internal RunEntry Top()
        {
            return this.entries[this.entries.Count - 1];
        }

        /// <summary>
        /// A key of the whole stack (rule set and span names, bottom first, each entry ending in a line break).
        /// </summary>
        internal string GetKey()
        {
            if (this.key == null)
            {
                StringBuilder builder = new StringBuilder();
                foreach (RunEntry entry in this.entries)
                {
                    builder.Append(entry.RuleSet == null ? null : entry.RuleSet.Name());
                    builder.Append('/');
                    builder.Append(entry.Rule == null ? null : entry.Rule.Name());
                    builder.Append('\n');
                }

                this.key = builder.ToString();
            }

            return this.key;
        }

        /// <summary>
        /// The depth of the stack.
        /// </summary>
        internal int GetDepth()
        {
            return this.entries.Count;
        }

        /// <summary>
        /// The key of the stack: with GetDepth, equal for two stacks exactly when they hold the same states.
        /// </summary>
        internal string GetEnd()
        {
            return this.GetKey();
        }

        public IEnumerator<RunEntry> GetEnumerator()
        {
            for (int i = this.entries.Count - 1; i >= 0; i--)
            {
                yield return this.entries[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
