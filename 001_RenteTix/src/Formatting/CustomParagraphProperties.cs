/*
 * Supplies fixed paragraph settings to WPF text formatting. Every value is set once in a
 * constructor and only read back through the TextParagraphProperties overrides. The first
 * constructor takes each value directly. The second derives alignment and the default run from a
 * TextStyle and takes its tab width from the caller.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using Styling;

namespace Formatting
{
  internal class CustomParagraphProperties : TextParagraphProperties
  {
    /// <summary>
    /// Stays 100 unless the TextStyle constructor sets it from tabWidth.
    /// </summary>
    private double defaultIncrementalTab = 100.0;
    private FlowDirection flowDirection;
    private TextAlignment textAlignment;
    private bool firstLineInParagraph;
    private bool alwaysCollapsible;
    private RunProperties defaultTextRunProperties;
    private TextWrapping textWrapping;
    private double indent;
    private double paragraphIndent;
    private double lineHeight;

    /// <summary>
    /// paragraphIndent is not set here and stays 0, and the tab width keeps its 100 default.
    /// </summary>
    public CustomParagraphProperties(FlowDirection flowDirection, TextAlignment textAlignment, bool firstLineInParagraph, bool alwaysCollapsible, RunProperties defaultTextRunProperties, TextWrapping textWrap, double lineHeight, double indent)
    {
      this.flowDirection = flowDirection;
      this.textAlignment = textAlignment;
      this.firstLineInParagraph = firstLineInParagraph;
      this.alwaysCollapsible = alwaysCollapsible;
      this.defaultTextRunProperties = defaultTextRunProperties;
      this.textWrapping = textWrap;
      this.lineHeight = lineHeight;
      this.indent = indent;
    }

    /// <summary>
    /// Builds the default run from the style's typeface, em size, decorations and colour, with
    /// CurrentUICulture; the em size is passed for two parameters. Line height and both indents are
    /// 0, and the first-line and collapsible flags are false.
    /// </summary>
    public CustomParagraphProperties(TextStyle textStyle, TextWrapping textWrap, FlowDirection flowDirection, double tabWidth)
    {
      this.flowDirection = flowDirection;
      this.textAlignment = textStyle.GetAlignment();
      this.firstLineInParagraph = false;
      this.alwaysCollapsible = false;
      this.defaultIncrementalTab = tabWidth;
      this.defaultTextRunProperties = new RunProperties(textStyle.GetTypeface(), textStyle.GetEmSize(), textStyle.GetEmSize(), textStyle.GetDecorations(), textStyle.GetTextColor(), null, BaselineAlignment.Baseline, CultureInfo.CurrentUICulture);
      this.textWrapping = textWrap;
      this.lineHeight = 0.0;
      this.indent = 0.0;
      this.paragraphIndent = 0.0;
    }

    public override FlowDirection FlowDirection
    {
      get
      {
        return this.flowDirection;
      }
    }

    public override TextAlignment TextAlignment
    {
      get
      {
        return this.textAlignment;
      }
    }

    public override bool FirstLineInParagraph
    {
      get
      {
        return this.firstLineInParagraph;
      }
    }

    public override bool AlwaysCollapsible
    {
      get
      {
        return this.alwaysCollapsible;
      }
    }

    public override TextRunProperties DefaultTextRunProperties
    {
      get
      {
        return this.defaultTextRunProperties;
      }
    }

    public override TextWrapping TextWrapping
    {
      get
      {
        return this.textWrapping;
      }
    }

    public override double LineHeight
    {
      get
      {
        return this.lineHeight;
      }
    }

    public override double Indent
    {
      get
      {
        return this.indent;
      }
    }

    /// <summary>
    /// Always null, so formatted paragraphs get no list marker.
    /// </summary>
    public override TextMarkerProperties TextMarkerProperties
    {
      get
      {
        return null;
      }
    }

    public override double ParagraphIndent
    {
      get
      {
        return this.paragraphIndent;
      }
    }

    /// <summary>
    /// This is the tab stop spacing WPF uses when no explicit tab stops are given.
    /// </summary>
    public override double DefaultIncrementalTab
    {
      get
      {
        return this.defaultIncrementalTab;
      }
    }
  }
}
