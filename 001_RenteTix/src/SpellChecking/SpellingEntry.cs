using System;
using System.Collections.Generic;
using System.Xml;

namespace SpellChecking
{
    /// <summary>
    /// A rule set (a RuleSet element): its word delimiters, spans, keywords and first-word style.
    /// </summary>
    internal class SpellingEntry
    {
        /// <summary>
        /// Whether a character (by code, below 256) ends a word.
        /// </summary>
        internal readonly bool[] DelimiterLookup = new bool[256];

        internal readonly List<SyntaxRules.HighlightRule> ChildRules = new List<SyntaxRules.HighlightRule>();

        private string name;

        private char[] delimiters;

        private Dictionary<string, Styling2.TextStyle> keywords;

        private Styling2.TextStyle firstWordStyle;

        /// <summary>
        /// Reads a rule set; space and tab always end a word, besides the characters of its Delimiters.
        /// </summary>
        internal SpellingEntry(XmlElement element)
        {
            if (element.HasAttribute("Name"))
            {
                this.name = element.GetAttribute("Name");
            }

            bool ignoreCase = string.Compare(element.GetAttribute("IgnoreCase"), "true", true) == 0;
            this.keywords = new Dictionary<string, Styling2.TextStyle>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            List<char> list = new List<char>();
            foreach (char character in " \t" + element.GetAttribute("Delimiters"))
            {
                if (character < 256 && !this.DelimiterLookup[character])
                {
                    this.DelimiterLookup[character] = true;
                    list.Add(character);
                }
            }

            this.delimiters = list.ToArray();
            foreach (XmlNode node in element.ChildNodes)
            {
                XmlElement child = node as XmlElement;
                if (child == null)
                {
                    continue;
                }

                if (child.Name == "Span")
                {
                    this.ChildRules.Add(new SyntaxRules.HighlightRule(child));
                }
                else if (child.Name == "Keywords")
                {
                    Styling2.TextStyle style = new Styling2.TextStyle(child);
                    foreach (string word in child.InnerText.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                    {
                        this.keywords[word] = style;
                    }
                }
                else if (child.Name == "FirstWord")
                {
                    this.firstWordStyle = new Styling2.TextStyle(child);
                }
            }
        }

        /// <summary>
        /// The rule set's name; null for the main rule set of a language.
        /// </summary>
        internal string Name()
        {
            return this.name;
        }

        /// <summary>
        /// Adds the spans (by name) and keywords of another rule set that this one lacks.
        /// </summary>
        internal void MergeFrom(SpellingEntry other)
        {
            foreach (SyntaxRules.HighlightRule rule in other.ChildRules)
            {
                if (!this.ChildRules.Exists(delegate(SyntaxRules.HighlightRule item) { return item.Name() == rule.Name(); }))
                {
                    this.ChildRules.Add(rule);
                }
            }

            foreach (KeyValuePair<string, Styling2.TextStyle> keyword in other.keywords)
            {
                if (!this.keywords.ContainsKey(keyword.Key))
                {
                    this.keywords.Add(keyword.Key, keyword.Value);
                }
            }
        }

        internal char[] GetDelimiters()
        {
            return this.delimiters;
        }

        internal Dictionary<string, Styling2.TextStyle> Keywords()
        {
            return this.keywords;
        }

        /// <summary>
        /// The style of the first word of a span's text, or null.
        /// </summary>
        internal Styling2.TextStyle FirstWordStyle()
        {
            return this.firstWordStyle;
        }
    }
}
