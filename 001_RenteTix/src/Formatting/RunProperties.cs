/*
 * Holds a fixed set of run values for the WPF text formatter. Each value is given once to the
 * constructor, and every overridden property returns that same value, so an instance never changes
 * after it is built.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace Formatting
{
  /// <summary>
  /// TextModifier.ApplyFormat creates one of these for each formatted span, copying most values
  /// from the properties it was given.
  /// </summary>
  internal class RunProperties : TextRunProperties
  {
    private Typeface typeface;
    private double emSize;
    /// <summary>
    /// Kept apart from the rendering size and passed through unchanged from the source properties.
    /// </summary>
    private double hintingEmSize;
    /// <summary>
    /// May be null. It is returned as given, and a null collection means the run has no
    /// decorations.
    /// </summary>
    private TextDecorationCollection textDecorations;
    private Brush foregroundBrush;
    private Brush backgroundBrush;
    private BaselineAlignment baselineAlignment;
    private CultureInfo culture;

    public RunProperties(Typeface typeface, double emSize, double hintingEmSize, TextDecorationCollection textDecorations, Brush foregroundBrush, Brush backgroundBrush, BaselineAlignment baselineAlignment, CultureInfo culture)
    {
      this.typeface = typeface;
      this.emSize = emSize;
      this.hintingEmSize = hintingEmSize;
      this.textDecorations = textDecorations;
      this.foregroundBrush = foregroundBrush;
      this.backgroundBrush = backgroundBrush;
      this.baselineAlignment = baselineAlignment;
      this.culture = culture;
    }

    public override Typeface Typeface
    {
      get
      {
        return this.typeface;
      }
    }

    public override double FontRenderingEmSize
    {
      get
      {
        return this.emSize;
      }
    }

    public override double FontHintingEmSize
    {
      get
      {
        return this.hintingEmSize;
      }
    }

    public override TextDecorationCollection TextDecorations
    {
      get
      {
        return this.textDecorations;
      }
    }

    public override Brush ForegroundBrush
    {
      get
      {
        return this.foregroundBrush;
      }
    }

    public override Brush BackgroundBrush
    {
      get
      {
        return this.backgroundBrush;
      }
    }

    public override BaselineAlignment BaselineAlignment
    {
      get
      {
        return this.baselineAlignment;
      }
    }

    public override CultureInfo CultureInfo
    {
      get
      {
        return this.culture;
      }
    }

    /// <summary>
    /// Always null, so runs built from this class carry no text effects.
    /// </summary>
    public override TextEffectCollection TextEffects
    {
      get
      {
        return null;
      }
    }
  }
}
