using System.Text.RegularExpressions;
using System.Xml;

namespace SyntaxRules
{
    /// <summary>
    /// A span of a rule set (a Span element): where it begins and ends, its styles and the rule set used inside it.
    /// </summary>
    internal class HighlightRule
    {
        private string name;

        private string pattern;

        private Regex expression;

        private string endPattern;

        private Regex endExpression;

        private bool ignoreCase;

        private bool endsAtLineBreak;

        private bool isExclusive;

        private string ruleSet;

        private Styling2.TextStyle beginStyle;

        private Styling2.TextStyle endStyle;

        private Styling2.TextStyle spanStyle;

        internal HighlightRule(XmlElement element)
        {
            this.name = element.GetAttribute("Name");
            this.ignoreCase = string.Compare(element.GetAttribute("IgnoreCase"), "true", true) == 0;
            this.endsAtLineBreak = string.Compare(element.GetAttribute("EndsAtLineBreak"), "true", true) == 0;
            this.isExclusive = string.Compare(element.GetAttribute("Exclusive"), "true", true) == 0;
            RegexOptions options = this.ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
            if (element.GetAttribute("Begin").Length > 0)
            {
                this.pattern = element.GetAttribute("Begin");
            }

            if (element.GetAttribute("BeginRegex").Length > 0)
            {
                this.expression = new Regex(element.GetAttribute("BeginRegex"), options);
            }

            if (element.GetAttribute("End").Length > 0)
            {
                this.endPattern = element.GetAttribute("End");
            }

            if (element.GetAttribute("EndRegex").Length > 0)
            {
                this.endExpression = new Regex(element.GetAttribute("EndRegex"), options);
            }

            if (element.GetAttribute("RuleSet").Length > 0)
            {
                this.ruleSet = element.GetAttribute("RuleSet");
            }

            if (element["BeginStyle"] != null)
            {
                this.beginStyle = new Styling2.TextStyle(element["BeginStyle"]);
            }

            if (element["EndStyle"] != null)
            {
                this.endStyle = new Styling2.TextStyle(element["EndStyle"]);
            }

            this.spanStyle = new Styling2.TextStyle(element);
        }

        internal string Name()
        {
            return this.name;
        }

        /// <summary>
        /// The text that begins the span, or null.
        /// </summary>
        internal string Pattern()
        {
            return this.pattern;
        }

        /// <summary>
        /// The expression that begins the span (used before Pattern when both are given), or null.
        /// </summary>
        internal Regex Expression()
        {
            return this.expression;
        }

        internal string EndPattern()
        {
            return this.endPattern;
        }

        internal Regex EndExpression()
        {
            return this.endExpression;
        }

        internal bool IgnoreCase()
        {
            return this.ignoreCase;
        }

        internal bool EndsAtLineBreak()
        {
            return this.endsAtLineBreak;
        }

        /// <summary>
        /// Whether a begin inside the span nests (needs its own end); otherwise a begin ends the span.
        /// </summary>
        internal bool IsExclusive()
        {
            return this.isExclusive;
        }

        /// <summary>
        /// The name of the rule set (or language) used inside the span, or null.
        /// </summary>
        internal string RuleSet()
        {
            return this.ruleSet;
        }

        internal Styling2.TextStyle BeginStyle()
        {
            return this.beginStyle;
        }

        internal Styling2.TextStyle EndStyle()
        {
            return this.endStyle;
        }

        /// <summary>
        /// The style of the span; never null.
        /// </summary>
        internal Styling2.TextStyle SpanStyle()
        {
            return this.spanStyle;
        }
    }
}
