namespace SpellChecking
{
    /// <summary>
    /// One state on the highlighting stack: the rule set in use and the span that opened it (either may be null).
    /// </summary>
    internal class RunEntry
    {
        public readonly SpellingEntry RuleSet;

        public readonly SyntaxRules.HighlightRule Rule;

        internal RunEntry(SpellingEntry ruleSet)
        {
            this.RuleSet = ruleSet;
        }

        internal RunEntry(SyntaxRules.HighlightRule rule)
        {
            this.Rule = rule;
        }

        internal RunEntry(SpellingEntry ruleSet, SyntaxRules.HighlightRule rule)
        {
            this.RuleSet = ruleSet;
            this.Rule = rule;
        }
    }
}
