/*
 * Holds the text settings that CustomParagraphProperties reads to build its default run: em size,
 * alignment, decorations, colour and typeface. Every value is read and written through plain get
 * and set methods. Only the em size setter validates its input.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Styling
{
  internal class TextStyle
  {
    private double emSize;
    private TextAlignment alignment;
    private TextDecorationCollection decorations;
    private Brush textColor;
    private Typeface typeface;

    public TextStyle(double emSize, TextAlignment alignment, TextDecorationCollection decorations, Brush textColor, Typeface face)
    {
      this.emSize = emSize;
      this.alignment = alignment;
      this.decorations = decorations;
      this.textColor = textColor;
      this.typeface = face;
    }

    /// <summary>
    /// Defaults: size 12, left alignment, empty decorations, black text, and a normal style, weight
    /// and stretch typeface.
    /// </summary>
    public TextStyle()
    {
      this.emSize = 12.0;
      this.alignment = TextAlignment.Left;
      this.decorations = new TextDecorationCollection();
      this.textColor = Brushes.Black;
      this.typeface = new Typeface(new FontFamily(TextCodec.DecodeBase64("")), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    }

    public double GetEmSize()
    {
      return this.emSize;
    }

    /// <summary>
    /// Zero and negative sizes are rejected first. NaN needs its own check because NaN &lt;= 0.0 is
    /// false.
    /// </summary>
    public void SetEmSize(double value)
    {
      if (value <= 0.0)
        throw new ArgumentOutOfRangeException(TextCodec.DecodeBase64(""), TextCodec.DecodeBase64("UABhAHIAYQBtAGUAdABlAHIAIABNAHUAcwB0ACAAQgBlACAARwByAGUAYQB0AGUAcgAgAFQAaABhAG4AIABaAGUAcgBvAC4A"));
      if (double.IsNaN(value))
        throw new ArgumentOutOfRangeException(TextCodec.DecodeBase64(""), TextCodec.DecodeBase64("UABhAHIAYQBtAGUAdABlAHIAIABDAGEAbgBuAG8AdAAgAEIAZQAgAE4AYQBOAC4A"));
      this.emSize = value;
    }

    public TextAlignment GetAlignment()
    {
      return this.alignment;
    }

    public void SetAlignment(TextAlignment value)
    {
      this.alignment = value;
    }

    public TextDecorationCollection GetDecorations()
    {
      return this.decorations;
    }

    public void SetDecorations(TextDecorationCollection value)
    {
      this.decorations = value;
    }

    public Brush GetTextColor()
    {
      return this.textColor;
    }

    public void SetTextColor(Brush value)
    {
      this.textColor = value;
    }

    public Typeface GetTypeface()
    {
      return this.typeface;
    }

    public void SetTypeface(Typeface value)
    {
      this.typeface = value;
    }
  }
}
