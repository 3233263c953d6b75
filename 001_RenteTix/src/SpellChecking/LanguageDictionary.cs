using System.Collections.Generic;
using System.Xml;

namespace SpellChecking
{
    /// <summary>
    /// A language definition: its rule sets, read from the root element of the document.
    /// </summary>
    internal class LanguageDictionary
    {
        /// <summary>
        /// The language whose named rule sets this one inherits (the root's Base), or null.
        /// </summary>
        internal readonly string BaseName;

        /// <summary>
        /// The named rule sets, by name.
        /// </summary>
        internal readonly Dictionary<string, SpellingEntry> RuleSets = new Dictionary<string, SpellingEntry>();

        /// <summary>
        /// Set when another language has merged this one's rule sets.
        /// </summary>
        internal bool IsMerged;

        private SpellingEntry mainRuleSet;

        internal LanguageDictionary(XmlDocument document)
        {
            if (document.DocumentElement.HasAttribute("Base"))
            {
                this.BaseName = document.DocumentElement.GetAttribute("Base");
            }

            foreach (XmlNode node in document.DocumentElement.ChildNodes)
            {
                XmlElement element = node as XmlElement;
                if (element == null || element.Name != "RuleSet")
                {
                    continue;
                }

                SpellingEntry entry = new SpellingEntry(element);
                if (entry.Name() == null)
                {
                    this.mainRuleSet = entry;
                }
                else
                {
                    this.RuleSets[entry.Name()] = entry;
                }
            }
        }

        /// <summary>
        /// The rule set without a name, where a text starts.
        /// </summary>
        internal SpellingEntry GetMainRuleSet()
        {
            return this.mainRuleSet;
        }
    }
}
